/*
 * Keeps licence and trial state as key=value lines in one text file. Load reads the whole file and
 * Save rewrites the whole file on every change. Read turns that state into an Info snapshot, and
 * RecordMigration raises the trialUsed count. Activate posts a key to the licence server and
 * writes licensed and key only after the server agrees. Each call reads the file again, so no
 * state is held in memory between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TorleRel
{
    // The one-migration free trial and the licence, kept per computer outside the program's folder.
    // A key is checked only by the licence server (setting BRAVEVAN_LICENSE_SERVER, default the
    // vendor's); nothing here makes or accepts a key by itself.
    public static class LicenseGate
    {
        /// <summary>
        /// With a limit of 1, a single RecordMigration call leaves TrialRemaining at 0.
        /// </summary>
        public const int TrialLimit = 1;
        private const string DefaultServer = "https://norlenor.example/api/license/activate";
        /// <summary>
        /// SpecialFolderOption.Create makes sure the shared application-data folder exists; the
        /// TorleRel subfolder is only created by Save.
        /// </summary>
        private static readonly string StorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create),
            "TorleRel", "license.txt");

        public sealed class Info
        {
            public bool Licensed;
            public int TrialUsed;
            public int TrialLimit;
            public int TrialRemaining;
            public string Key;
        }

        public sealed class Result { public bool Ok; public string Message; }

        /// <summary>
        /// A missing file or missing keys give an unlicensed Info with no trial used and an empty
        /// Key. Remaining is clamped, so trialUsed 3 with a limit of 1 gives 0, not -2.
        /// </summary>
        public static Info Read()
        {
            var s = Load();
            int used = TrialUsed(s);
            // Only the exact value "1" counts as licensed.
            bool licensed = s.TryGetValue("licensed", out var l) && l == "1";
            return new Info
            {
                Licensed = licensed, TrialUsed = used, TrialLimit = TrialLimit,
                TrialRemaining = Math.Max(0, TrialLimit - used), Key = s.TryGetValue("key", out var k) ? k : ""
            };
        }

        // Counts one completed migration against the trial.
        public static void RecordMigration()
        {
            var s = Load();
            // The whole file is read, changed and written. A missing or unparseable count starts
            // from 0, so the first call writes trialUsed=1.
            s["trialUsed"] = (TrialUsed(s) + 1).ToString();
            Save(s);
        }

        public static Result Activate(string key)
        {
            // A null or all-blank key becomes empty and is refused before any network call.
            key = (key ?? "").Trim();
            if (key.Length == 0) return new Result { Ok = false, Message = "Enter a license key first." };
            string server = Environment.GetEnvironmentVariable("BRAVEVAN_LICENSE_SERVER");
            if (string.IsNullOrWhiteSpace(server)) server = DefaultServer;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    string body = JsonSerializer.Serialize(new { key, machine = Environment.MachineName });
                    // Blocks on the async calls. The 20-second timeout and any connection failure
                    // end in the outer catch.
                    var resp = http.PostAsync(server, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // The server's ok and message fields decide the outcome. A body that is not
                    // JSON keeps ok false and this default message.
                    bool ok = false; string msg = "the license server refused the key";
                    try
                    {
                        using (var doc = JsonDocument.Parse(text))
                        {
                            if (doc.RootElement.TryGetProperty("ok", out var o)) ok = o.ValueKind == JsonValueKind.True;
                            if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String) msg = m.GetString();
                        }
                    }
                    catch (JsonException) { }
                    // A non-success status refuses the key even when the body says ok, but the
                    // body's message is still returned.
                    if (!resp.IsSuccessStatusCode) ok = false;
                    if (!ok) return new Result { Ok = false, Message = msg };
                    // Stored only after acceptance, so a refused or unanswered key leaves the file
                    // as it was.
                    var s = Load();
                    s["licensed"] = "1"; s["key"] = key;
                    Save(s);
                    return new Result { Ok = true, Message = msg };
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when there is one, since it usually
                // names the underlying cause.
                return new Result { Ok = false, Message = "no answer from the license server: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        private static int TrialUsed(Dictionary<string, string> s)
        {
            // TryParse leaves used at 0 for a missing or non-numeric value.
            int used; int.TryParse(s.TryGetValue("trialUsed", out var u) ? u : "0", out used);
            return used;
        }

        private static Dictionary<string, string> Load()
        {
            var s = new Dictionary<string, string>();
            // No file means an empty state: unlicensed, with nothing used.
            if (!File.Exists(StorePath)) return s;
            foreach (var line in File.ReadAllLines(StorePath))
            {
                int eq = line.IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='. Lines with no '=' or
                // an empty key are skipped, and a repeated key keeps its last value.
                if (eq > 0) s[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
            return s;
        }

        private static void Save(Dictionary<string, string> s)
        {
            // Creates the TorleRel folder on the first save. Entries are joined with '\n'.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
            var sb = new StringBuilder();
            foreach (var kv in s) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            File.WriteAllText(StorePath, sb.ToString());
        }
    }
}

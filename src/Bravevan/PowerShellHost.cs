using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Threading.Tasks;
using TorleRel;

namespace VeltaRel.Bravevan
{
    // Source connection as ConnectLive fills it.
    public sealed class HvConnection
    {
        public string Host { get; set; }
        public string User { get; set; }
        public SecureString Password { get; set; }
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public bool TrustAnyCert { get; set; }
        public bool EnableMigrationCredSsp { get; set; }
    }

    // One runspace for the session with the Bravevan module imported (found on PSModulePath).
    // Commands run off the UI thread; each engine log line (Write-Information, first tag = level)
    // goes to onLog as it arrives, and a terminating engine error is thrown to the awaiting caller.
    public sealed class PowerShellHost : IDisposable
    {
        private readonly Runspace _rs;
        private readonly object _gate = new object();
        private PowerShell _current;
        private Collection<PSObject> _connectRows = new Collection<PSObject>();

        // Messages of the last call's log lines.
        public List<string> LastLogs { get; private set; } = new List<string>();

        public PowerShellHost()
        {
            var iss = InitialSessionState.CreateDefault2();
            // Windows refuses script modules under its default policy; other systems have none to set.
            if (OperatingSystem.IsWindows()) iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass;
            iss.ImportPSModule("Bravevan");
            _rs = RunspaceFactory.CreateRunspace(iss);
            _rs.Open();
        }

        public Task<Collection<PSObject>> InvokeAsync(string command, Dictionary<string, object> args, Action<PsLogLine> onLog)
        {
            return Task.Run(() =>
            {
                var logs = new List<string>();
                LastLogs = logs;
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = _rs;
                    ps.AddCommand(command);
                    if (args != null) foreach (var kv in args) ps.AddParameter(kv.Key, kv.Value);
                    ps.Streams.Information.DataAdded += (s, e) =>
                    {
                        var rec = ps.Streams.Information[e.Index];
                        var line = new PsLogLine { Level = rec.Tags.FirstOrDefault() ?? "INFO", Message = rec.MessageData?.ToString() ?? "" };
                        lock (logs) logs.Add(line.Message);
                        onLog?.Invoke(line);
                    };
                    lock (_gate) _current = ps;
                    try { return new Collection<PSObject>(ps.EndInvoke(ps.BeginInvoke()).ToList()); }
                    finally { lock (_gate) _current = null; }
                }
            });
        }

        // Stops the running command; the awaiting caller sees the pipeline stop as an exception.
        public void CancelCurrent()
        {
            // under the lock, so the command is not disposed while the stop is still settling
            lock (_gate) _current?.Stop();
        }

        // Runs the engine's source connect and keeps its rows for ScanAsync; returns its log lines.
        public async Task<List<string>> ConnectAsync(HvConnection c)
        {
            var args = new Dictionary<string, object>
            {
                { "Server", c.Host }, { "Port", c.Port }, { "Credential", new PSCredential(c.User, c.Password ?? new SecureString()) }
            };
            _connectRows = await InvokeAsync("Invoke-BravevanConnect", args, null);
            return LastLogs;
        }

        public Task<Collection<PSObject>> ScanAsync() => Task.FromResult(_connectRows);

        public void Dispose()
        {
            CancelCurrent();
            _rs.Dispose();
        }
    }
}

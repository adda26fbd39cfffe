/*
 * Runs the engine commands end to end against a private copy of the sites folder shipped beside
 * the test build, checking both returned objects and streamed log lines. BRAVEVAN_STANDIN points
 * the engine at that copy, and the module path must be set before the host opens its runspace.
 * Every call goes through Run, which gathers log lines into _log. The migration tests connect
 * source and target before migrating.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Threading.Tasks;
using VeltaRel.Bravevan;
using Xunit;

namespace TorleRel.Tests
{
    // The engine jobs through PowerShellHost as EnsureHost builds it: the Modules folder beside the
    // program first on PSModulePath, one runspace; each test on its own copy of the sample sites.
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// Uses a new GUID for each test-class instance, so no test sees files changed by another.
        /// </summary>
        readonly string _sites = Path.Combine(Path.GetTempPath(), "bravevan-sites-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled from the pipeline's log callback on another thread and read by the tests, so
        /// every access takes the lock.
        /// </summary>
        readonly List<PsLogLine> _log = new List<PsLogLine>();
        readonly PowerShellHost _host;

        public EngineTests()
        {
            string dir = AppContext.BaseDirectory, mods = Path.Combine(dir, "Modules");
            // Copies the whole sites tree with its subfolders, so the engine can change files
            // without touching the build output.
            foreach (var f in Directory.GetFiles(Path.Combine(dir, "sites"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(_sites, Path.GetRelativePath(Path.Combine(dir, "sites"), f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            Environment.SetEnvironmentVariable("BRAVEVAN_STANDIN", _sites);
            // Cleared so a delay left over from the cancellation test never slows the other tests.
            Environment.SetEnvironmentVariable("BRAVEVAN_STANDIN_DELAY_MS", null);
            string cur = Environment.GetEnvironmentVariable("PSModulePath") ?? "";
            // Prepends only when Modules is not already first, so the path does not grow with each
            // test. This must happen before the host imports the module by name.
            if (!cur.StartsWith(mods)) Environment.SetEnvironmentVariable("PSModulePath", mods + Path.PathSeparator + cur);
            _host = new PowerShellHost();
        }

        public void Dispose()
        {
            // The host is disposed first, which stops any running command and closes the runspace
            // before its folder is deleted.
            _host.Dispose();
            Environment.SetEnvironmentVariable("BRAVEVAN_STANDIN_DELAY_MS", null);
            Directory.Delete(_sites, true);
        }

        Task<Collection<PSObject>> Run(string command, Dictionary<string, object> args) =>
            _host.InvokeAsync(command, args, line => { lock (_log) _log.Add(line); });

        Task<Collection<PSObject>> ConnectSource(string password) => Run("Invoke-BravevanConnect", new Dictionary<string, object> {
            { "Server", "vcenter.lab" }, { "Port", 443 },
            { "Credential", new PSCredential("administrator@vsphere.local", new NetworkCredential("", password).SecurePassword) } });

        Task<Collection<PSObject>> ConnectTarget(string server, string password) => Run("Connect-BravevanPveTarget", new Dictionary<string, object> {
            { "Server", server }, { "Port", 8006 }, { "User", "root@pam" }, { "SshUser", "root" }, { "Password", password } });

        Task<Collection<PSObject>> Migrate(string vm) => Run("Invoke-BravevanMigrateVmPve", new Dictionary<string, object> {
            ["VmName"] = vm, ["Node"] = "pve1", ["Storage"] = "local-qcow", ["WorkDir"] = Path.Combine(_sites, "work"),
            ["NodeAddress"] = "pve1.lab", ["SshUser"] = "root", ["Bridge"] = "vmbr0", ["NetworkMap"] = new Hashtable { ["VM Network"] = "vmbr1" },
            ["StartAfter"] = true, ["QuarantineSource"] = true, ["ReplaceExisting"] = false });

        /// <summary>
        /// Returns an empty string for a missing property or a null value, so assertions compare
        /// text.
        /// </summary>
        static string P(PSObject o, string name) => o.Properties[name]?.Value?.ToString() ?? "";

        async Task<PSObject> MigrateWeb01()
        {
            await ConnectSource("Lab-Source-1!");
            await ConnectTarget("pve1.lab", "pve-lab-pass");
            // Single() fails the test unless the migration returns exactly one object.
            return (await Migrate("web01")).Single();
        }

        [Fact]
        public async Task ConnectingASourceReturnsItsVmsAndTellsALoginErrorFromAnUnknownHost()
        {
            var rows = await ConnectSource("Lab-Source-1!");
            Assert.Equal(5, rows.Count);
            Assert.Equal("prep", P(rows.Single(r => P(r, "Name") == "win-fs01"), "Status"));
            Assert.Contains(_host.LastLogs, m => m.StartsWith("CONNECT OK"));

            // A wrong password and an unknown host both surface as RuntimeException; only the
            // message text tells them apart.
            var ex = await Assert.ThrowsAnyAsync<RuntimeException>(() => ConnectSource("wrong"));
            Assert.Contains("incorrect user name or password", ex.Message);
            var unknown = await Assert.ThrowsAnyAsync<RuntimeException>(() => Run("Invoke-BravevanConnect", new Dictionary<string, object> {
                { "Server", "nowhere.lab" }, { "Port", 443 }, { "Credential", new PSCredential("u", new NetworkCredential("", "p").SecurePassword) } }));
            Assert.Contains("no such host", unknown.Message);
        }

        [Fact]
        public async Task ScanningAFolderOfExportsReturnsOneRowPerVm()
        {
            // The copied exports folder yields four rows.
            var rows = await Run("Invoke-BravevanScanOffline", new Dictionary<string, object> { { "Path", Path.Combine(_sites, "exports") } });
            Assert.Equal(4, rows.Count);
            Assert.Equal("prep", P(rows.Single(r => P(r, "Name") == "win-desk"), "Status"));
        }

        [Fact]
        public async Task ConnectingATargetPacksNodesAndStoragesAsLoadPveAsyncSplitsThem()
        {
            var t = (await ConnectTarget("pvecluster.lab", "cluster-lab-pass")).Single();
            Assert.True((bool)t.Properties["Clustered"].Value);
            // Nodes and Storages come back as object arrays of '|'-joined strings. Each node must
            // have 6 fields, with field 3 not above field 4 as numbers. Each storage must have 7
            // fields, and at least one storage must have fields 2 and 3 both "1".
            var nodes = ((object[])t.Properties["Nodes"].Value).Select(x => x.ToString().Split('|')).ToList();
            var storages = ((object[])t.Properties["Storages"].Value).Select(x => x.ToString().Split('|')).ToList();
            Assert.All(nodes, f => { Assert.Equal(6, f.Length); Assert.True(long.Parse(f[3]) <= long.Parse(f[4])); });
            Assert.All(storages, f => Assert.Equal(7, f.Length));
            Assert.Contains(storages, f => f[2] == "1" && f[3] == "1");
        }

        [Fact]
        public async Task MigratingAVmBuildsItOnTheTargetStorageAndStreamsTheLog()
        {
            var r = await MigrateWeb01();
            Assert.Equal("Migrated", P(r, "Status"));
            int vmid = int.Parse(P(r, "VmId"));
            // The built disk must land in the pve1.lab/local-qcow folder inside the copy, with
            // exactly one file for id 101.
            Assert.Equal(101, vmid);
            Assert.Single(Directory.GetFiles(Path.Combine(_sites, "pve1.lab", "local-qcow"), "vm-101-disk-0*", SearchOption.AllDirectories));
            var levels = _log.Select(l => l.Level).ToHashSet();
            // Assert.Subset takes the superset first, so all four levels must appear among those
            // logged.
            Assert.Subset(levels, new HashSet<string> { "STATUS", "COPYINFO", "PROGRESS", "OK" });
            Assert.Contains(_log, l => l.Message.Contains("integrity check passed"));
        }

        [Fact]
        public async Task RollingBackRemovesTheBuiltVmFromTheTarget()
        {
            var r = await MigrateWeb01();
            await Run("Invoke-BravevanRollbackPve", new Dictionary<string, object> {
                { "VmName", "web01" }, { "VmId", int.Parse(P(r, "VmId")) }, { "UnquarantineSource", true }, { "Node", "pve1" } });
            // Rollback must remove every vm-101 file and drop web01 from the target's JSON record.
            Assert.Empty(Directory.GetFiles(Path.Combine(_sites, "pve1.lab", "local-qcow"), "vm-101-*", SearchOption.AllDirectories));
            Assert.DoesNotContain("web01", File.ReadAllText(Path.Combine(_sites, "pve1.lab.json")));
        }

        [Fact]
        public async Task CancelCurrentStopsARunningMigration()
        {
            await ConnectSource("Lab-Source-1!");
            await ConnectTarget("pve1.lab", "pve-lab-pass");
            // Set just before the migration starts, so the copy runs long enough to be stopped
            // part way.
            Environment.SetEnvironmentVariable("BRAVEVAN_STANDIN_DELAY_MS", "1500");
            var run = Migrate("web01");
            bool copying() { lock (_log) return _log.Any(l => l.Level == "COPYINFO"); }
            while (!run.IsCompleted && !copying()) await Task.Delay(20);
            _host.CancelCurrent();
            // The stop comes out of EndInvoke as PipelineStoppedException through the awaited
            // task. The target's record must not list web01 afterwards.
            await Assert.ThrowsAsync<PipelineStoppedException>(() => run);
            Assert.DoesNotContain("web01", File.ReadAllText(Path.Combine(_sites, "pve1.lab.json")));
        }
    }
}

/*
 * Checks LicenseGate against the real per-computer store file, so these tests read and change the
 * same state the program uses on this machine. The trial test relies on the clamp in Read: any
 * earlier recorded migrations still give 0 remaining. The refusal test starts a local licence
 * server script and points BRAVEVAN_LICENSE_SERVER at the address it prints.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TorleRel.Tests
{
    public class LicenseGateTests
    {
        [Fact]
        public void AfterOneRecordedMigrationTheUnlicensedComputerHasNoTrialLeftSoTheGateCloses()
        {
            LicenseGate.RecordMigration();
            var li = LicenseGate.Read();
            Assert.False(li.Licensed);
            Assert.Equal(1, li.TrialLimit);
            Assert.Equal(0, li.TrialRemaining);
            // Migrate_Click's gate
            Assert.True(!li.Licensed && li.TrialRemaining <= 0);
        }

        [Fact]
        public void AnEmptyKeyIsRefusedAtOnce()
        {
            // Whitespace trims to empty, so Activate returns before any network call.
            var r = LicenseGate.Activate("   ");
            Assert.False(r.Ok);
            Assert.False(LicenseGate.Read().Licensed);
        }

        [Fact]
        public void TheLicenceServerStandInRefusesAKeyAndTheComputerStaysUnlicensed()
        {
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo.Root, "stubs", "license-server.py") + "\"") { RedirectStandardOutput = true };
            using (var server = Process.Start(psi))
            {
                string old = Environment.GetEnvironmentVariable("BRAVEVAN_LICENSE_SERVER");
                try
                {
                    // ReadLine blocks until the script prints its address on its first output
                    // line.
                    Environment.SetEnvironmentVariable("BRAVEVAN_LICENSE_SERVER", server.StandardOutput.ReadLine());
                    var r = LicenseGate.Activate("AAAA-BBBB-CCCC-DDDD");
                    Assert.False(r.Ok);
                    Assert.Equal("This license key is not valid.", r.Message);
                    // The finally restores the earlier setting, null included, and kills the
                    // server.
                    Assert.False(LicenseGate.Read().Licensed);
                }
                finally { Environment.SetEnvironmentVariable("BRAVEVAN_LICENSE_SERVER", old); server.Kill(); }
            }
        }
    }
}

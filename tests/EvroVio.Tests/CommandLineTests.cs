using System.IO;
using Xunit;

namespace EvroVio.Tests
{
    // The command-line switches, run as a user runs them: EvroVio.exe in a client folder.
    [Collection("stand-ins")]
    public class CommandLineTests
    {
        private readonly StandIns _s;
        public CommandLineTests(StandIns s) { _s = s; }

        [Fact]
        public void CheckOnly_ExitsZeroWhenUpToDate_AndTwoWhenAFileDiffers()
        {
            string dir = _s.NewClient();
            Assert.Equal(0, StandIns.RunLauncher(dir, "--check-only"));
            Assert.Equal("Entries=3, VerifiedOK=3, NeedPatch=0", File.ReadAllText(Path.Combine(dir, "launcher_selftest.txt")));

            File.AppendAllText(Path.Combine(dir, "Map", "MapSet.txt"), "x");
            Assert.Equal(2, StandIns.RunLauncher(dir, "--check-only"));
            Assert.Equal("Entries=3, VerifiedOK=2, NeedPatch=1", File.ReadAllText(Path.Combine(dir, "launcher_selftest.txt")));
        }

        [Fact]
        public void TestAuth_SignsInThroughPortalAndHelper_AndReportsEachStage()
        {
            string dir = _s.NewClient();
            Assert.Equal(0, StandIns.RunLauncher(dir, "--test-auth MainDPS \"P@ss 1 \\\"quoted\\\"\""));
            string log = File.ReadAllText(Path.Combine(dir, "launcher_authtest.txt"));
            Assert.StartsWith("STAGE=OK EMAIL=main@overclock.local", log);
            Assert.Contains("handoff written", log);

            Assert.Equal(10, StandIns.RunLauncher(dir, "--test-auth MainDPS wrong"));
            Assert.Equal("STAGE=PORTAL_FAIL CODE=invalid_password MSG=Wrong password.", File.ReadAllText(Path.Combine(dir, "launcher_authtest.txt")));

            File.AppendAllText(Path.Combine(dir, "overclock_launcher.ini"), "RequireWebVerify=false\n");
            Assert.Equal(20, StandIns.RunLauncher(dir, "--test-auth buff@overclock.local wrong"));
            Assert.Contains("MSG=Wrong password for this account.", File.ReadAllText(Path.Combine(dir, "launcher_authtest.txt")));
        }

        [Fact]
        public void TestVault_RoundTripsTheVault()
        {
            string dir = _s.NewClient(withClient: false);
            Assert.Equal(0, StandIns.RunLauncher(dir, "--test-vault"));
            Assert.Equal("VAULT_OK=True LOGOUT_OK=True CLEARED_OK=True", File.ReadAllText(Path.Combine(dir, "launcher_vaulttest.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "vault_selftest.dat")));
        }
    }
}

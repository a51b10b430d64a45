/*
 * Checks how the server status is decided when the status API is switched off. The window's badge
 * falls back to the sign-in helper and then to the game port. The helper probe reports ONLINE with
 * a player count, OFFLINE with -1, or null when it gets no answer or has no helper.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    [Collection("stand-ins")]
    public class StatusTests
    {
        private readonly StandIns _s;
        public StatusTests(StandIns s) { _s = s; }

        private string Badge(string dir)
        {
            // Each call builds a whole window, reads the badge after start-up and disposes the
            // window.
            using (var w = new LauncherWindow(dir))
                return w.Ui(() => w.Get<Label>("_lblServerStatus").Text);
        }

        [Fact]
        public void Badge_FallsBackToTheHelperProbe_ThenToTheGamePort()
        {
            // With the status API off, the badge still carries text after the bullet, which comes
            // from the helper probe.
            Assert.StartsWith("● SERVER ONLINE  •  ", Badge(_s.NewClient(extraUpdate: "StatusApiUrl=\n")));
            // Start-up asks for the status before patching, so this folder has no helper yet.
            Assert.Equal("● SERVER ONLINE", Badge(_s.NewClient(withClient: false, extraUpdate: "StatusApiUrl=\n")));
        }

        [Fact]
        public void ProbeStatus_ReadsTheHelpersAnswer()
        {
            string dir = _s.NewClient();
            LauncherConfig cfg = LauncherConfig.Load(dir);
            int players;
            Assert.Equal("ONLINE", HeadlessAuthEngine.ProbeStatusViaRflauncher(dir, cfg, out players));
            Assert.True(players >= 0);

            cfg.AuthPort = StandIns.FreePort();
            Assert.Equal("OFFLINE", HeadlessAuthEngine.ProbeStatusViaRflauncher(dir, cfg, out players));
            Assert.Equal(-1, players);

            // A sign-in server that takes the connection and never answers: the probe gives up.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            cfg.AuthPort = ((IPEndPoint)silent.LocalEndpoint).Port;
            Assert.Null(HeadlessAuthEngine.ProbeStatusViaRflauncher(dir, cfg, out players));
            silent.Stop();

            File.Delete(HeadlessAuthEngine.GetAuthHelperPath(dir));
            // Without the helper, the probe has no answer and returns null.
            Assert.Null(HeadlessAuthEngine.ProbeStatusViaRflauncher(dir, cfg, out players));
        }
    }
}

/*
 * Drives the launcher window end to end against the shared StandIns server to check patching.
 * Start-up compares the client folder with the served manifest and downloads what differs, Verify
 * downloads a damaged file again, and an empty folder gets the full client zip. An unreachable
 * patch server blocks play unless StrictPatch=false. XxHash64 and ParseManifest are also checked
 * on their own. The tests wait on private fields such as _isPatching and _patchReady, read by
 * name, so renaming those fields breaks them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    [Collection("stand-ins")]
    public class PatchTests
    {
        private readonly StandIns _s;
        public PatchTests(StandIns s) { _s = s; }

        [Fact]
        public void Start_PatchesWhatDiffers_AndShowsServerStatus()
        {
            // With no arguments the vault is saved empty, which is why the main button is expected
            // to read ADD ACCOUNT.
            StandIns.SeedVault();
            string dir = _s.NewClient();
            // One file changed and one deleted give the two downloads the log must report.
            File.WriteAllText(Path.Combine(dir, "Map", "MapSet.txt"), "old map");
            File.Delete(Path.Combine(dir, "System", "rfoc-auth.exe"));
            using (var w = new LauncherWindow(dir))
            {
                Assert.Contains("Downloading 2 updated file(s)", w.Log);
                Assert.Contains("All patches installed & verified cleanly!", w.Log);
                Assert.Equal(File.ReadAllText(Path.Combine(_s.Served, "Map", "MapSet.txt")), File.ReadAllText(Path.Combine(dir, "Map", "MapSet.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "System", "rfoc-auth.exe")));
                Assert.Equal("ADD ACCOUNT", w.Ui(() => w.Get<OverclockButton>("_btnPlay").Text));
                // The badge text must continue after the bullet, so the status line carries more
                // than the online state.
                Assert.StartsWith("● SERVER ONLINE  •  ", w.Ui(() => w.Get<Label>("_lblServerStatus").Text));
                Assert.StartsWith("Bellato: ", w.Ui(() => w.Get<Label>("_lblRaceStats").Text));
            }
        }

        [Fact]
        public void VerifyRepair_DownloadsADamagedFileAgain()
        {
            string dir = _s.NewClient();
            using (var w = new LauncherWindow(dir))
            {
                string bin = Path.Combine(dir, "RF_Online.bin");
                string good = File.ReadAllText(bin);
                // The length is kept so that only the hash, not the size, can show the file is
                // damaged.
                File.WriteAllText(bin, new string('x', good.Length));
                w.Click("_btnVerify");
                w.WaitFor(() => !w.Get<bool>("_isPatching"));
                Assert.Contains("Downloading 1 updated file(s)", w.Log);
                Assert.Equal(good, File.ReadAllText(bin));
                // A finished repair must leave the launcher ready to play.
                Assert.True(w.Get<bool>("_patchReady"));
            }
        }

        [Fact]
        public void DownloadClient_ExtractsTheFullClientIntoAnEmptyFolder()
        {
            StandIns.SeedVault();
            // This folder holds only EvroVio.exe and its settings file, so the launcher offers
            // DOWNLOAD CLIENT.
            string dir = _s.NewClient(withClient: false);
            using (var w = new LauncherWindow(dir))
            {
                Assert.Equal("DOWNLOAD CLIENT", w.Ui(() => w.Get<OverclockButton>("_btnPlay").Text));
                w.Click("_btnPlay");
                w.WaitFor(() => w.Get<bool>("_patchReady"));
                Assert.Contains("All 3 files verified with xxHash64. Ready!", w.Log);
                Assert.True(File.Exists(Path.Combine(dir, "Map", "MapSet.txt")));
                // The partial download file must be gone once the zip is extracted.
                Assert.False(File.Exists(Path.Combine(dir, "EvroVio_FullClient.zip.part")));

                // ResolveUnderBaseDir is private, so it is reached through reflection. A path
                // climbing out of the client folder must be refused with InvalidDataException,
                // which Invoke wraps in TargetInvocationException.
                var resolve = typeof(MainForm).GetMethod("ResolveUnderBaseDir", BindingFlags.Instance | BindingFlags.NonPublic);
                var refused = Assert.Throws<TargetInvocationException>(() => resolve.Invoke(w.Form, new object[] { "../outside.txt" }));
                Assert.IsType<InvalidDataException>(refused.InnerException);
            }
            // Without FullClientUrl the button only tells where to set it.
            using (var w = new LauncherWindow(_s.NewClient(withClient: false, extraUpdate: "FullClientUrl=\n")))
            {
                // wait: false lets the test go on while the dialog that the click opens is up.
                UiThread.Click(w.Ui(() => w.Get<Control>("_btnPlay")), wait: false);
                // A second open form means the downloader dialog has appeared.
                w.WaitFor(() => Application.OpenForms.Count > 1);
                Assert.Equal("RF Overclock — Full Client Downloader", w.Ui(() => Application.OpenForms.Cast<Form>().Last().Text));
                w.Ui(() => Application.OpenForms.Cast<Form>().Last().Close());
                // Closing that dialog must leave the button as it was.
                Assert.Equal("DOWNLOAD CLIENT", w.Ui(() => w.Get<OverclockButton>("_btnPlay").Text));
            }
        }

        [Fact]
        public void UnreachablePatchServer_BlocksOnlyWhenStrict()
        {
            // FreePort returns a port that nothing listens on, so fetching the manifest fails.
            string down = "ManifestUrl=http://127.0.0.1:" + StandIns.FreePort() + "/manifest.txt\n";
            using (var w = new LauncherWindow(_s.NewClient(extraUpdate: down)))
            {
                // By default an unreachable patch server blocks play and offers a retry.
                Assert.Equal("RETRY PATCH", w.Ui(() => w.Get<OverclockButton>("_btnPlay").Text));
                Assert.Contains("Patch server unreachable", w.Log);
            }
            using (var w = new LauncherWindow(_s.NewClient(extraUpdate: down + "StrictPatch=false\n")))
            {
                Assert.True(w.Get<bool>("_patchReady"));
                Assert.Contains("StrictPatch=false — allowing local play.", w.Log);
            }
        }

        [Fact]
        public void XxHash64_MatchesXxhsumAtEveryLength()
        {
            string dir = Path.Combine(_s.Root, "hash");
            Directory.CreateDirectory(dir);
            // A fixed seed makes every run hash the same bytes.
            var rng = new Random(7);
            // The lengths sit on and around the 4-, 8- and 32-byte steps xxHash64 works in, with
            // some beyond 64 KiB to span more than one read.
            foreach (int len in new[] { 0, 1, 3, 4, 7, 8, 9, 31, 32, 33, 63, 64, 100, 65536 + 45, 200000 })
            {
                var data = new byte[len];
                rng.NextBytes(data);
                string file = Path.Combine(dir, len + ".bin");
                File.WriteAllBytes(file, data);
                // -H1 selects the 64-bit hash, and xxhsum prints the hex digest before a space and
                // the file name, hence the Split.
                var p = Process.Start(new ProcessStartInfo("xxhsum", "-H1 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                string expected = p.StandardOutput.ReadToEnd().Split(' ')[0];
                p.WaitForExit();
                Assert.Equal(expected, XxHash64.ComputeFileHex(file));
            }
        }

        [Fact]
        public void ParseManifest_KeepsWellFormedLinesOnly()
        {
            // Expected results: the comment line is skipped, a two-field line and a non-numeric
            // size are dropped, the hash is lowercased, backslashes become forward slashes, and
            // surrounding spaces are trimmed.
            var entries = MainForm.ParseManifest("# comment\r\nABCDEF0123456789\tSystem\\a b.dat\t12\r\nshort\tline\n00\tbad.txt\tbig\n  ff\tMap/x.txt\t0  \n");
            Assert.Equal(2, entries.Count);
            Assert.Equal(new object[] { "abcdef0123456789", "System/a b.dat", 12L }, new object[] { entries[0].Hash, entries[0].RelativePath, entries[0].Size });
            Assert.Equal("Map/x.txt", entries[1].RelativePath);
            // Null input gives an empty list rather than throwing.
            Assert.Empty(MainForm.ParseManifest(null));
        }
    }
}

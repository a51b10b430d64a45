/*
 * Exercises two buttons of the launcher window through the shared fixture: the X button must
 * dispose the form, and GAME FOLDER must start explorer.exe with the client folder. The second is
 * observed by putting a shell script of that name first on PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EvroVio.Tests
{
    [Collection("stand-ins")]
    public class WindowTests
    {
        private readonly StandIns _s;
        public WindowTests(StandIns s) { _s = s; }

        [Fact]
        public void CloseButton_ClosesTheWindow()
        {
            // Minimizing needs a window manager to take effect, and Xvfb has none.
            using (var w = new LauncherWindow(_s.NewClient()))
            {
                Assert.Equal("RF Overclock", w.Ui(() => w.Form.Text));
                // The close button is found by its text, X.
                w.Click(w.Find("X"));
                Assert.True(w.Ui(() => w.Form.IsDisposed));
            }
        }

        [Fact]
        public void GameFolder_OpensTheClientFolderInExplorer()
        {
            string dir = _s.NewClient();
            string bin = Path.Combine(_s.Root, "explorer-bin");
            Directory.CreateDirectory(bin);
            string explorer = Path.Combine(bin, "explorer.exe");
            // The script records its first argument, the folder it was asked to open, in
            // opened.txt.
            File.WriteAllText(explorer, "#!/bin/sh\necho \"$1\" > \"" + bin + "/opened.txt\"\n");
            // The script needs the executable bit for the process start to run it.
            Process.Start("chmod", "+x " + explorer).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending the folder makes this script win over any other explorer.exe on PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                using (var w = new LauncherWindow(dir))
                {
                    w.Click(w.Find("GAME FOLDER"));
                    // The folder is opened by a separate process, so the test polls for the file
                    // for up to 10 seconds.
                    w.WaitFor(() => File.Exists(Path.Combine(bin, "opened.txt")), 10);
                    // Trim removes the newline that echo adds.
                    Assert.Equal(dir, File.ReadAllText(Path.Combine(bin, "opened.txt")).Trim());
                }
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}

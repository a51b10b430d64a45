using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DalneNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvroVio.Tests
{
    // Starts stubs/server.py on free ports, serving a copy of stubs/served with the built sign-in
    // helper stand-in, and makes client folders that hold EvroVio.exe and settings pointing at it.
    public sealed class StandIns : IDisposable
    {
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// EvroVio.exe and rfoc-auth.exe are copied from the test output folder.
        /// </summary>
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A unique root per fixture; everything the fixture creates goes under it so Dispose can
        /// delete it at once.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "evrovio-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Served;
        public readonly string Accounts;
        public readonly int HttpPort = FreePort(), GamePort = FreePort(), AuthPort = FreePort();
        private readonly Process _server;

        public StandIns()
        {
            Served = Path.Combine(Root, "served");
            CopyDir(Path.Combine(Repo, "stubs", "served"), Served);
            Directory.CreateDirectory(Path.Combine(Served, "System"));
            // The built helper is placed in the served tree, so patching and the full-client
            // download deliver it under System.
            File.Copy(Path.Combine(BinDir, "rfoc-auth.exe"), Path.Combine(Served, "System", "rfoc-auth.exe"));
            Accounts = Path.Combine(Root, "accounts.tsv");
            // The server works on a copy, so the account list in the repository is never changed
            // by a run.
            File.Copy(Path.Combine(Repo, "stubs", "accounts.tsv"), Accounts);
            // The vault's default folder (LocalApplicationData) is kept inside this run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "userdata"));
            _server = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Repo, "stubs", "server.py")}\" --client \"{Served}\" --accounts \"{Accounts}\" --http {HttpPort} --game {GamePort} --auth {AuthPort}")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Both redirected streams are drained asynchronously so the server cannot block on a
            // full pipe.
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();
            // Polls the status endpoint up to 100 times, 100 ms apart (about 10 seconds); the
            // first answer ends the constructor.
            for (int i = 0; i < 100; i++)
            {
                try { new WebClient().DownloadString(Url + "/api/live-status"); return; }
                catch (WebException) { Thread.Sleep(100); }
            }
            throw new Exception("stubs/server.py did not start");
        }

        public string Url { get { return "http://127.0.0.1:" + HttpPort; } }

        // Replaces the default vault's accounts, the ones the launcher restores at start.
        public static void SeedVault(params AccountEntry[] accounts)
        {
            // Guards against writing a real user's vault: the path must lie under the temp folder,
            // which only holds once the constructor has set XDG_DATA_HOME.
            Assert.StartsWith(Path.GetTempPath(), AccountVault.GetVaultPath());
            AccountVault.Save(new List<AccountEntry>(accounts));
        }

        public static AccountEntry Account(string email, string password)
        {
            // The account name is the part of the address before '@'.
            return new AccountEntry { Email = email, Name = email.Split('@')[0], Password = password };
        }

        // A new client folder with EvroVio.exe and overclock_launcher.ini; the stand-in's files are
        // copied in when withClient is set.
        public string NewClient(bool withClient = true, string extraUpdate = "")
        {
            string dir = Path.Combine(Root, "client-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            if (withClient) CopyDir(Served, dir);
            File.Copy(Path.Combine(BinDir, "EvroVio.exe"), Path.Combine(dir, "EvroVio.exe"));
            // extraUpdate is appended after the [Update] keys, so the tests that repeat a key such
            // as ManifestUrl= rely on the later value taking effect.
            File.WriteAllText(Path.Combine(dir, "overclock_launcher.ini"),
                "[Server]\nHost=127.0.0.1\nGamePort=" + GamePort + "\nAuthPort=" + AuthPort + "\n" +
                "[Update]\nWebsiteUrl=" + Url + "\nManifestUrl=" + Url + "/download/manifest.txt\n" +
                "PatchBaseUrl=" + Url + "/download/\nStatusApiUrl=" + Url + "/api/live-status\n" +
                "FullClientUrl=" + Url + "/full-client.zip\n" + extraUpdate);
            return dir;
        }

        // Runs EvroVio.exe in the folder as a user does, and returns its exit code.
        public static int RunLauncher(string dir, string args)
        {
            // The launcher runs under mono with the client folder as its working directory.
            var psi = new ProcessStartInfo("mono", "EvroVio.exe " + args) { WorkingDirectory = dir, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(60000), "EvroVio.exe " + args + " did not end");
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            // Each cleanup step swallows its errors so the later steps still run.
            try { _server.Kill(); } catch { }
            foreach (Process p in Process.GetProcessesByName("RF_Online"))
            {
                // Only clients whose command line starts with this fixture's root are killed, read
                // from /proc, so clients from other runs are left alone.
                try { if (File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline").StartsWith(Root)) p.Kill(); } catch { }
            }
            try { Directory.Delete(Root, true); } catch { }
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so the port can be
            // handed on.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative part is cut after from plus one separator, so from must not end
                // with a separator.
                string dest = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(f, dest, true);
            }
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }

    /// <summary>
    /// xunit creates a single StandIns for all classes in this collection and runs them one at a
    /// time.
    /// </summary>
    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns> { }
}

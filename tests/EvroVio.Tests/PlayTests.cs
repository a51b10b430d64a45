/*
 * Checks what PLAY does once accounts are in the vault. For each account the launcher signs in
 * through the helper executable against the StandIns servers, starts a client process and keeps
 * its process id, and shows in-game state on the account rows. An account the sign-in server
 * refuses is dropped. The last test calls HeadlessAuthEngine directly to see how the helper's
 * outcomes reach HeadlessLaunchResult. Waits that need a client to start allow 60 seconds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    [Collection("stand-ins")]
    public class PlayTests
    {
        private readonly StandIns _s;
        public PlayTests(StandIns s) { _s = s; }

        [Fact]
        public void Play_StartsTheClientForEachAccount_AndTracksIt()
        {
            // The first password holds a space and embedded quotes, so it only signs in if the
            // launcher quotes it correctly on the helper's command line.
            StandIns.SeedVault(StandIns.Account("main@overclock.local", "P@ss 1 \"quoted\""), StandIns.Account("buff@overclock.local", "Buff!2026"));
            // Without a manifest the pre-launch check passes, and PLAY itself fetches the missing helper.
            string dir = _s.NewClient(extraUpdate: "ManifestUrl=\n");
            using (var w = new LauncherWindow(dir))
            {
                var accounts = w.Get<List<AccountEntry>>("_accounts");
                // The helper is deleted after start-up, so PLAY must notice its absence and fetch
                // it, as the log line then shows.
                File.Delete(HeadlessAuthEngine.GetAuthHelperPath(dir));
                w.Click("_btnPlay");
                w.WaitFor(() => !w.Get<bool>("_isLaunching") && accounts[0].RunningPid > 0, 60);
                Assert.Contains("Auth engine (System\\rfoc-auth.exe) missing", w.Log);
                // MainDPS, premium level and credits replace the name that Account derived from
                // the address, so they come from the sign-in answer.
                Assert.Equal(new object[] { "MainDPS", 1, 500 }, new object[] { accounts[0].Name, accounts[0].PremiumLevel, accounts[0].Credits });
                // The ClientDir written to launcher.ini has its trailing slash trimmed.
                Assert.Contains("ClientDir    = " + dir.TrimEnd('/'), File.ReadAllText(Path.Combine(dir, "System", "launcher.ini")));
                Assert.Contains("Language=Taiwan", File.ReadAllText(Path.Combine(dir, "R3Engine.ini")));
                // Once a client runs, the main button switches to focusing it and shows the
                // character name in capitals.
                Assert.Equal("FOCUS MAINDPS", w.Ui(() => w.Get<OverclockButton>("_btnPlay").Text));
                // Rows sit in _pnlAccountList in account order; the first child of a row carries
                // its status text.
                Control row1 = w.Ui(() => w.Get<Panel>("_pnlAccountList").Controls[1]);
                Assert.Contains("● IN-GAME", w.Ui(() => w.Get<Panel>("_pnlAccountList").Controls[0].Controls[0].Text));

                w.Click(row1.Controls.OfType<OverclockButton>().Single(b => b.Text == "PLAY"));
                w.WaitFor(() => !w.Get<bool>("_isLaunching") && accounts[1].RunningPid > 0, 60);
                // Each account must get its own client process.
                Assert.NotEqual(accounts[0].RunningPid, accounts[1].RunningPid);
                Assert.StartsWith("● 2 client(s) running", w.Ui(() => w.Get<Label>("_lblAccountFoot").Text));
            }
        }

        [Fact]
        public void Play_DropsAnAccountThePortalRefuses()
        {
            StandIns.SeedVault(StandIns.Account("main@overclock.local", "old password"), StandIns.Account("ghost@overclock.local", "x"));
            using (var w = new LauncherWindow(_s.NewClient()))
            {
                var accounts = w.Get<List<AccountEntry>>("_accounts");
                w.Click("_btnPlay");
                w.WaitFor(() => !w.Get<bool>("_isLaunching"));
                // A refused password opens the update form with the account's address filled in.
                Assert.Equal("UPDATE PASSWORD", w.Ui(() => w.Get<Label>("_lblAccountHdr").Text));
                Assert.Equal("main@overclock.local", w.Ui(() => w.Get<TextBox>("_txtIdentity").Text));
                // The refused account is removed from the saved vault as well, leaving only the
                // other one.
                Assert.Equal("ghost@overclock.local", AccountVault.Load().Single().Email);

                // Leaving the form and pressing PLAY again tries the remaining account, whose
                // failure shows a dialog.
                w.Click("_btnAddBack");
                w.Click("_btnPlay");
                w.WaitFor(() => Application.OpenForms.Count > 1);
                w.Ui(() => Application.OpenForms.Cast<Form>().Last().Close());
                w.WaitFor(() => !w.Get<bool>("_isLaunching"));
                // After that dialog closes, both the in-memory list and the vault must be empty.
                Assert.Empty(accounts);
                Assert.Empty(AccountVault.Load());
            }
        }

        [Fact]
        public async Task HeadlessLogin_ReportsHelperOutcomes()
        {
            string dir = _s.NewClient();
            LauncherConfig cfg = LauncherConfig.Load(dir);
            // The helper's ini is synced from cfg before any sign-in runs here.
            HeadlessAuthEngine.SyncGoMmoLauncherIni(dir, cfg);
            // With true as the last argument, success is expected with a handoff summary and a
            // SpawnedPid of 0.
            HeadlessLaunchResult ok = await HeadlessAuthEngine.RunHeadlessLoginAsync(dir, cfg, "mech@overclock.local", "gear up", true);
            Assert.True(ok.Ok);
            Assert.Equal("signed in as Mechanic (#103) | handoff written", ok.Summary);
            Assert.Equal(0, ok.SpawnedPid);

            Assert.Equal("Wrong password for this account.", (await HeadlessAuthEngine.RunHeadlessLoginAsync(dir, cfg, "mech@overclock.local", "gear", true)).ErrorMessage);
            // Pointing AuthPort at a port nothing listens on turns the result into the offline
            // message.
            cfg.AuthPort = StandIns.FreePort();
            Assert.Equal("Game server is offline or unreachable.", (await HeadlessAuthEngine.RunHeadlessLoginAsync(dir, cfg, "mech@overclock.local", "gear up", true)).ErrorMessage);

            File.Delete(HeadlessAuthEngine.GetAuthHelperPath(dir));
            HeadlessLaunchResult missing = await HeadlessAuthEngine.RunHeadlessLoginAsync(dir, cfg, "mech@overclock.local", "gear up", true);
            // Without the helper executable, ExitCode is expected to be -1.
            Assert.Equal(-1, missing.ExitCode);
        }
    }
}

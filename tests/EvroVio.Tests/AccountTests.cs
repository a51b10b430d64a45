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
    public class AccountTests
    {
        private readonly StandIns _s;
        public AccountTests(StandIns s) { _s = s; }

        private static string SignIn(LauncherWindow w, string identity, string password)
        {
            w.Ui(() => { w.Get<TextBox>("_txtIdentity").Text = identity; w.Get<TextBox>("_txtPassword").Text = password; });
            w.Click("_btnSignInSubmit");
            w.WaitFor(() => !w.Get<bool>("_isAuthBusy"));
            return w.Ui(() => w.Get<Label>("_lblAuthMsg").Text);
        }

        [Fact]
        public void AddAccount_ChecksThePortal_UpdatesTheSameEmail_AndSavesOnlyWhenKept()
        {
            StandIns.SeedVault();
            using (var w = new LauncherWindow(_s.NewClient()))
            {
                var accounts = w.Get<List<AccountEntry>>("_accounts");
                Assert.Equal("Please enter your Email or Username.", SignIn(w, " ", "x"));
                Assert.Equal("Please enter your Password.", SignIn(w, "MainDPS", ""));
                Assert.Equal("Wrong password.", SignIn(w, "MainDPS", "wrong"));
                Assert.Equal("No account with that email or username.", SignIn(w, "nobody", "x"));
                Assert.Empty(accounts);

                w.Click("_btnTogglePw");
                Assert.False(w.Ui(() => w.Get<TextBox>("_txtPassword").UseSystemPasswordChar));
                Assert.Equal("HIDE", w.Ui(() => w.Get<Button>("_btnTogglePw").Text));

                SignIn(w, "MainDPS", "P@ss 1 \"quoted\"");
                Assert.False(w.Get<bool>("_showingAddForm"));
                Assert.Equal("main@overclock.local", accounts.Single().Email);
                Assert.Equal(500, AccountVault.Load().Single().Credits);

                w.Click("_btnAddAccount");
                w.Ui(() => w.Get<CheckBox>("_chkPersist").Checked = false);
                SignIn(w, "main@overclock.local", "P@ss 1 \"quoted\"");
                Assert.Contains("Updated saved account: MainDPS", w.Log);
                Assert.False(accounts.Single().Persist);
                Assert.False(File.Exists(AccountVault.GetVaultPath()));

                w.Click("_btnAddAccount");
                w.Click("_btnAddBack");
                Assert.False(w.Get<bool>("_showingAddForm"));
            }
        }

        [Fact]
        public void AddAccount_WithoutWebVerify_SignsInThroughTheHelper()
        {
            StandIns.SeedVault();
            using (var w = new LauncherWindow(_s.NewClient(extraUpdate: "RequireWebVerify=false\n")))
            {
                Assert.Equal("Wrong password for this account.", SignIn(w, "buff@overclock.local", "nope"));
                SignIn(w, "buff@overclock.local", "Buff!2026");
                AccountEntry acc = w.Get<List<AccountEntry>>("_accounts").Single();
                Assert.Equal("buff@overclock.local", acc.Email);
                Assert.Equal(0, acc.RunningPid);
            }
        }

        [Fact]
        public void AccountList_RestoresSavedAccounts_SelectsARow_AndLogsOut()
        {
            StandIns.SeedVault(StandIns.Account("main@overclock.local", "a"), StandIns.Account("buff@overclock.local", "b"), StandIns.Account("mech@overclock.local", "c"));
            using (var w = new LauncherWindow(_s.NewClient()))
            {
                var accounts = w.Get<List<AccountEntry>>("_accounts");
                Assert.Contains("Restored 3 saved account(s)", w.Log);
                Control Row(int i) { return w.Ui(() => w.Get<Panel>("_pnlAccountList").Controls[i]); }

                w.Click(Row(1));
                Assert.Equal("PLAY BUFF", w.Ui(() => w.Get<OverclockButton>("_btnPlay").Text));

                w.Click(Row(0).Controls.OfType<OverclockButton>().Single(b => b.Text == "OUT"));
                Assert.Equal(new[] { "buff@overclock.local", "mech@overclock.local" }, accounts.Select(a => a.Email));
                Assert.Equal(2, AccountVault.Load().Count);

                w.Click("_lnkLogoutAll");
                Assert.Empty(accounts);
                Assert.False(File.Exists(AccountVault.GetVaultPath()));
                Assert.True(w.Get<bool>("_showingAddForm"));
            }
        }

        [Fact]
        public void Vault_LoadsNothingFromADamagedFile_AndSkipsEntriesWithoutPassword()
        {
            string path = Path.Combine(_s.Root, "vault-rules.dat");
            File.WriteAllText(path, "not encrypted");
            Assert.Empty(AccountVault.Load(path));

            AccountVault.Save(new List<AccountEntry> { StandIns.Account("a@x", ""), StandIns.Account("b@x", "pw") }, path);
            Assert.Equal("b@x", AccountVault.Load(path).Single().Email);
        }

        [Fact]
        public async Task VerifyWithPortal_MapsEachAnswer()
        {
            LauncherConfig cfg = LauncherConfig.Load(_s.NewClient(withClient: false));
            using (var http = new System.Net.Http.HttpClient())
            {
                PortalVerifyResult ok = await HeadlessAuthEngine.VerifyWithPortalAsync(http, cfg, "mech@overclock.local", "gear up");
                Assert.True(ok.Ok);
                Assert.Equal(new object[] { "Mechanic", 103, 1200 }, new object[] { ok.Name, ok.AccountId, ok.Credits });
                Assert.Equal("invalid_password", (await HeadlessAuthEngine.VerifyWithPortalAsync(http, cfg, "Mechanic", "gear")).Code);
                Assert.Equal("not_found", (await HeadlessAuthEngine.VerifyWithPortalAsync(http, cfg, "ghost", "x")).Code);

                cfg.AuthVerifyUrl = "http://127.0.0.1:" + StandIns.FreePort() + "/api/launcher/verify";
                PortalVerifyResult down = await HeadlessAuthEngine.VerifyWithPortalAsync(http, cfg, "ghost", "x");
                Assert.True(down.Unreachable);
                Assert.Equal("unreachable", down.Code);

                cfg.AuthVerifyUrl = "";
                Assert.True((await HeadlessAuthEngine.VerifyWithPortalAsync(http, cfg, "anyone", "x")).Ok);
            }
        }
    }
}

using System;
using System.IO;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    public class ConfigTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "evrovio-config-" + Guid.NewGuid().ToString("N"));

        public ConfigTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        [Fact]
        public void Load_PrefersOverclockIni_AndDerivesPortalUrls()
        {
            File.WriteAllText(Path.Combine(_dir, "evrovio.ini"), "[Server]\nTitle=From Evrovio\n");
            Assert.Equal("From Evrovio", LauncherConfig.Load(_dir).Title);

            File.WriteAllText(Path.Combine(_dir, "overclock_launcher.ini"),
                "[Server]\nTitle=Test Realm\nHost=127.0.0.2\nGamePort=4000\n" +
                "[Update]\nWebsiteUrl=http://127.0.0.1:9000/\nForgotPasswordUrl=http://127.0.0.1:9000/reset\nPatchBaseUrl=http://127.0.0.1:9000/files\n" +
                "[Info]\nRates=EXP 1x\n");
            LauncherConfig cfg = LauncherConfig.Load(_dir);
            Assert.Equal(new object[] { "Test Realm", "127.0.0.2", 4000, 27831, "EXP 1x" }, new object[] { cfg.Title, cfg.Host, cfg.GamePort, cfg.AuthPort, cfg.Rates });
            Assert.Equal("http://127.0.0.1:9000/register", cfg.RegisterUrl);
            Assert.Equal("http://127.0.0.1:9000/reset", cfg.ForgotPasswordUrl);
            Assert.Equal("http://127.0.0.1:9000/api/launcher/verify", cfg.AuthVerifyUrl);
            Assert.Equal("http://127.0.0.1:9000/files/", cfg.PatchBaseUrl);
        }

        [Fact]
        public void Load_SkipsCommentsOtherSectionsAndValuesThatDoNotParse()
        {
            File.WriteAllText(Path.Combine(_dir, "overclock_launcher.ini"),
                "Title=No Section\n[Server]\n; Title=Commented\n# Host=10.0.0.1\nTitle=\nGamePort=abc\nbroken line\n" +
                "[Update]\nRequireWebVerify=maybe\nStrictPatch=no\nFullClientUrl=\n[Other]\nHost=elsewhere\n");
            LauncherConfig cfg = LauncherConfig.Load(_dir);
            var defaults = new LauncherConfig();
            Assert.Equal(new object[] { defaults.Title, defaults.Host, 27830 }, new object[] { cfg.Title, cfg.Host, cfg.GamePort });
            Assert.True(cfg.RequireWebVerify);
            Assert.False(cfg.StrictPatch);
            Assert.Equal("", cfg.FullClientUrl);
        }
    }
}

/*
 * Tests the pure rules of HeadlessAuthEngine with plain unit tests that need no server. They cover
 * how an argument is quoted for a command line, how a client folder path is normalized, how the
 * sign-in helper's error output is reduced to one message, and how R3Engine.ini gets its Language
 * key. Only the last test touches disk, in its own temp folder that a finally block deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    public class HeadlessAuthRulesTests
    {
        [Fact]
        public void QuoteArg_FollowsTheWindowsCommandLineRules()
        {
            // The input a\"b has one backslash before a quote; the expected output has three,
            // which is that backslash doubled plus one to escape the quote.
            Assert.Equal("\"a\\\\\\\"b\"", HeadlessAuthEngine.QuoteArg("a\\\"b"));
            // The backslash in the middle stays single, but the trailing one is doubled so it
            // cannot escape the closing quote.
            Assert.Equal("\"C:\\dir\\\\\"", HeadlessAuthEngine.QuoteArg("C:\\dir\\"));
            Assert.Equal("\"P@ss 1\"", HeadlessAuthEngine.QuoteArg("P@ss 1"));
            // Null is expected to become an empty quoted pair, not an exception.
            Assert.Equal("\"\"", HeadlessAuthEngine.QuoteArg(null));
        }

        [Fact]
        public void NormalizeClientDir_TrimsSeparatorsButKeepsADriveRoot()
        {
            // A trailing separator is dropped, a bare drive root keeps its backslash, and an empty
            // path becomes the current folder.
            Assert.Equal("/games/rf", HeadlessAuthEngine.NormalizeClientDir("/games/rf/"));
            Assert.Equal("C:\\", HeadlessAuthEngine.NormalizeClientDir("C:\\"));
            Assert.Equal(".", HeadlessAuthEngine.NormalizeClientDir(""));
        }

        [Fact]
        public void CleanRflauncherError_MapsKnownErrorsAndDropsNoise()
        {
            var none = new List<string>();
            Assert.Equal("Wrong password for this account.", HeadlessAuthEngine.CleanRflauncherError(new List<string> { "rflauncher: wrong password" }, none));
            Assert.Equal("Game server is offline or unreachable.", HeadlessAuthEngine.CleanRflauncherError(new List<string> { "rflauncher: cannot reach 127.0.0.1:1" }, none));
            // The -skip-update warning and its "not be checked" line are expected to be dropped,
            // along with the rflauncher prefix and the blank line, and the remaining pieces are
            // joined with one space.
            Assert.Equal("banned account", HeadlessAuthEngine.CleanRflauncherError(
                new List<string> { "warning: -skip-update given.", "Your client will not be checked", "rflauncher: banned", " ", "account" }, none));
            // When stderr holds only warning noise, the stdout lines are used instead.
            Assert.Equal("only stdout", HeadlessAuthEngine.CleanRflauncherError(new List<string> { "than at launch" }, new List<string> { "only stdout" }));
            // With no output at all, a generic sign-in message is expected.
            Assert.Equal("Unable to sign in to game server.", HeadlessAuthEngine.CleanRflauncherError(none, none));
        }

        [Fact]
        public void EnsureR3EngineLanguage_SetsTaiwanAndLeavesTheRestAlone()
        {
            string dir = Path.Combine(Path.GetTempPath(), "evrovio-r3-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string ini = Path.Combine(dir, "R3Engine.ini");
            try
            {
                // With no ini in the folder, one is created that holds Language=Taiwan.
                HeadlessAuthEngine.EnsureR3EngineLanguage(dir);
                Assert.Contains("Language=Taiwan", File.ReadAllLines(ini, Encoding.Default));

                File.WriteAllLines(ini, new[] { "[Path]", "MapPath=.\\Map\\", "[Setup]", "Gamma=1.0" }, Encoding.Default);
                HeadlessAuthEngine.EnsureR3EngineLanguage(dir);
                // The key is expected right after the existing [Setup] header, with every other
                // line kept in order.
                Assert.Equal(new[] { "[Path]", "MapPath=.\\Map\\", "[Setup]", "Language=Taiwan", "Gamma=1.0" }, File.ReadAllLines(ini, Encoding.Default));

                File.WriteAllLines(ini, new[] { "[Sound]", "Language = English" }, Encoding.Default);
                HeadlessAuthEngine.EnsureR3EngineLanguage(dir);
                // An existing Language key, even in another section and with spaces around '=', is
                // rewritten in place and no second key is added.
                Assert.Equal(new[] { "[Sound]", "Language=Taiwan" }, File.ReadAllLines(ini, Encoding.Default));

                File.WriteAllLines(ini, new[] { "[RenderState]", "Gamma=1.0" }, Encoding.Default);
                HeadlessAuthEngine.EnsureR3EngineLanguage(dir);
                // Without a [Setup] section, a new one holding the key is expected at the top of
                // the file.
                Assert.Equal(new[] { "[Setup]", "Language=Taiwan", "[RenderState]", "Gamma=1.0" }, File.ReadAllLines(ini, Encoding.Default));

                // The file is already correct here, so an unchanged write time shows nothing was
                // rewritten.
                File.SetLastWriteTimeUtc(ini, new DateTime(2020, 1, 1));
                HeadlessAuthEngine.EnsureR3EngineLanguage(dir);
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(ini));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

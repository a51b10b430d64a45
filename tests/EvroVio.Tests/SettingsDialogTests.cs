/*
 * Checks that SettingsDialog reads R3Engine.ini into its controls and, on SAVE, rewrites only the
 * display and audio keys, keeping every other line. When no file exists, SAVE creates one from a
 * template. Each test gets its own temp folder from the constructor, which Dispose removes. The
 * dialog is built, changed and saved on the UI thread through UiThread.Run, and its controls are
 * found by name, so these tests depend on the dialog's control names.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using DalneNor;
using Xunit;

namespace EvroVio.Tests
{
    public class SettingsDialogTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "evrovio-settings-" + Guid.NewGuid().ToString("N"));
        private string Ini { get { return Path.Combine(_dir, "R3Engine.ini"); } }

        public SettingsDialogTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        private static T Find<T>(Form f, string name) where T : Control
        {
            // The search covers nested controls and takes the first match; it throws when no
            // control has that name.
            return (T)f.Controls.Find(name, true)[0];
        }

        // Opens the dialog, lets the test read and change it, and clicks SAVE.
        private DialogResult SaveFromDialog(Action<SettingsDialog> change)
        {
            return UiThread.Run(() =>
            {
                using (var dlg = new SettingsDialog(Ini))
                {
                    change(dlg);
                    UiThread.Click(Find<Control>(dlg, "btnSave"));
                    // DialogResult is read before the using block disposes the dialog.
                    return dlg.DialogResult;
                }
            });
        }

        [Fact]
        public void Save_ChangesTheDisplayAndAudioKeys_AndKeepsEveryOtherLine()
        {
            File.WriteAllLines(Ini, new[] {
                "[Setup]", "Language=Taiwan", "[RenderState]", "ScreenXSize=1000", "ScreenYSize=700", "RenderBits=32", "bFullScreen=FALSE",
                "", "[Sound]", "Sound=TRUE", "music=FALSE", "SoundVol=0.7", "AmbVol=0.7", "[Etc]", "AviPlayCodec=TRUE" }, Encoding.Default);
            string shown = null;
            DialogResult result = SaveFromDialog(dlg =>
            {
                shown = Find<ComboBox>(dlg, "cmbResolution").SelectedItem + " " + Find<CheckBox>(dlg, "chkMusic").Checked;
                Find<ComboBox>(dlg, "cmbResolution").SelectedItem = "1920x1080";
                Find<CheckBox>(dlg, "chkFullScreen").Checked = true;
                Find<CheckBox>(dlg, "chkMusic").Checked = true;
                Find<NumericUpDown>(dlg, "numMusicVol").Value = 0.25m;
            });
            // The controls must first show the file's values: 1000x700 and music=FALSE.
            Assert.Equal("1000x700 False", shown);
            Assert.Equal(DialogResult.OK, result);
            // The resolution is split back into ScreenXSize and ScreenYSize, MusicVol is added at
            // the end of [Sound] because it was absent, and the blank line and other sections stay
            // as they were.
            Assert.Equal(new[] {
                "[Setup]", "Language=Taiwan", "[RenderState]", "ScreenXSize=1920", "ScreenYSize=1080", "RenderBits=32", "bFullScreen=TRUE",
                "", "[Sound]", "Sound=TRUE", "music=TRUE", "SoundVol=0.7", "AmbVol=0.7", "MusicVol=0.25", "[Etc]", "AviPlayCodec=TRUE" },
                File.ReadAllLines(Ini, Encoding.Default));
        }

        [Fact]
        public void Save_CreatesAMissingFileFromTheClientTemplate()
        {
            // No ini exists yet in this test's folder, so saving must create one.
            SaveFromDialog(dlg => Find<CheckBox>(dlg, "chkSound").Checked = false);
            string text = File.ReadAllText(Ini, Encoding.Default);
            Assert.Contains("Sound=FALSE", text);
            // MapPath shows that the whole template was written, not only the changed key.
            Assert.Contains("MapPath=.\\Map\\", text);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DalneNor
{
    // Display and audio settings of the client's R3Engine.ini ([RenderState] and [Sound]).
    // SAVE rewrites only those keys and keeps every other line of the file.
    public class SettingsDialog : Form
    {
        private static readonly string[] Resolutions =
        {
            "800x600", "1024x768", "1280x720", "1280x1024", "1366x768", "1600x900", "1920x1080", "2560x1440"
        };

        private readonly string _iniPath;
        private ComboBox _cmbResolution;
        private CheckBox _chkFullScreen;
        private CheckBox _chkSound;
        private CheckBox _chkMusic;
        private NumericUpDown _numSoundVol;
        private NumericUpDown _numMusicVol;

        public SettingsDialog(string iniPath)
        {
            _iniPath = iniPath;
            Text = "Settings — R3Engine.ini";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 282);
            BackColor = Color.FromArgb(19, 23, 33);
            ForeColor = Color.FromArgb(232, 236, 244);
            Font = new Font("Segoe UI", 9f);

            List<string> lines = File.Exists(_iniPath)
                ? new List<string>(File.ReadAllLines(_iniPath, Encoding.Default))
                : new List<string>();

            AddHeader("DISPLAY", 12);
            AddLabel("Resolution", 40);
            _cmbResolution = new ComboBox
            {
                Name = "cmbResolution",
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.FromArgb(13, 16, 24),
                ForeColor = Color.FromArgb(240, 244, 250),
                Location = new Point(130, 37),
                Width = 190
            };
            _cmbResolution.Items.AddRange(Resolutions);
            string current = ReadValue(lines, "RenderState", "ScreenXSize", "1280") + "x" + ReadValue(lines, "RenderState", "ScreenYSize", "720");
            if (!_cmbResolution.Items.Contains(current)) _cmbResolution.Items.Add(current);
            _cmbResolution.SelectedItem = current;
            Controls.Add(_cmbResolution);
            _chkFullScreen = AddCheck("chkFullScreen", "Full screen", 70, ReadBool(lines, "RenderState", "bFullScreen", false));

            AddHeader("AUDIO", 106);
            _chkSound = AddCheck("chkSound", "Sound effects", 132, ReadBool(lines, "Sound", "Sound", true));
            _chkMusic = AddCheck("chkMusic", "Music", 158, ReadBool(lines, "Sound", "music", true));
            AddLabel("Sound volume", 188);
            _numSoundVol = AddVolume("numSoundVol", 185, ReadVolume(lines, "SoundVol", 0.7m));
            AddLabel("Music volume", 216);
            _numMusicVol = AddVolume("numMusicVol", 213, ReadVolume(lines, "MusicVol", 0.0m));

            var btnSave = new OverclockButton
            {
                Name = "btnSave",
                Text = "SAVE",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(130, 246),
                Size = new Size(92, 28)
            };
            btnSave.Click += (o, e) => Save();
            Controls.Add(btnSave);

            var btnCancel = new OverclockButton
            {
                Text = "CANCEL",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                BaseColorTop = Color.FromArgb(34, 41, 56),
                BaseColorBottom = Color.FromArgb(24, 29, 41),
                HoverColorTop = Color.FromArgb(52, 62, 84),
                HoverColorBottom = Color.FromArgb(36, 43, 60),
                BorderColor = Color.FromArgb(66, 77, 100),
                ForeColor = Color.FromArgb(228, 234, 245),
                DialogResult = DialogResult.Cancel,
                Location = new Point(228, 246),
                Size = new Size(92, 28)
            };
            Controls.Add(btnCancel);
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private void Save()
        {
            // A missing file starts from the client's default template.
            if (!File.Exists(_iniPath)) HeadlessAuthEngine.EnsureR3EngineLanguage(Path.GetDirectoryName(_iniPath));
            List<string> lines = new List<string>(File.ReadAllLines(_iniPath, Encoding.Default));
            string[] size = ((string)_cmbResolution.SelectedItem ?? "1280x720").Split('x');
            SetValue(lines, "RenderState", "ScreenXSize", size[0]);
            SetValue(lines, "RenderState", "ScreenYSize", size[1]);
            SetValue(lines, "RenderState", "bFullScreen", _chkFullScreen.Checked ? "TRUE" : "FALSE");
            SetValue(lines, "Sound", "Sound", _chkSound.Checked ? "TRUE" : "FALSE");
            SetValue(lines, "Sound", "music", _chkMusic.Checked ? "TRUE" : "FALSE");
            SetValue(lines, "Sound", "SoundVol", _numSoundVol.Value.ToString("0.0#", CultureInfo.InvariantCulture));
            SetValue(lines, "Sound", "MusicVol", _numMusicVol.Value.ToString("0.0#", CultureInfo.InvariantCulture));
            File.WriteAllLines(_iniPath, lines.ToArray(), Encoding.Default);
            DialogResult = DialogResult.OK;
        }

        private static string ReadValue(List<string> lines, string section, string key, string fallback)
        {
            int insertAt;
            int i = FindKey(lines, section, key, out insertAt);
            if (i < 0) return fallback;
            string trimmed = lines[i].Trim();
            return trimmed.Substring(trimmed.IndexOf('=') + 1).Trim();
        }

        private static bool ReadBool(List<string> lines, string section, string key, bool fallback)
        {
            return ReadValue(lines, section, key, fallback ? "TRUE" : "FALSE").Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static decimal ReadVolume(List<string> lines, string key, decimal fallback)
        {
            decimal v;
            if (!decimal.TryParse(ReadValue(lines, "Sound", key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return fallback;
            return Math.Max(0m, Math.Min(1m, v));
        }

        // The index of the key's line in its section, or -1. insertAt is the line after the
        // section's last non-blank line, or -1 when the file has no such section.
        private static int FindKey(List<string> lines, string section, string key, out int insertAt)
        {
            string currentSection = "";
            insertAt = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).Trim();
                    if (currentSection.Equals(section, StringComparison.OrdinalIgnoreCase)) insertAt = i + 1;
                    continue;
                }
                if (!currentSection.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
                int eq = trimmed.IndexOf('=');
                if (eq > 0 && trimmed.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
                if (trimmed.Length > 0) insertAt = i + 1;
            }
            return -1;
        }

        // Replaces the key's line in its section, or adds the key after the section's last line,
        // or adds the section at the end of the file.
        private static void SetValue(List<string> lines, string section, string key, string value)
        {
            int insertAt;
            int i = FindKey(lines, section, key, out insertAt);
            if (i >= 0)
            {
                lines[i] = key + "=" + value;
                return;
            }
            if (insertAt >= 0)
            {
                lines.Insert(insertAt, key + "=" + value);
                return;
            }
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
        }

        private void AddHeader(string text, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                Font = new Font("Segoe UI", 8.4f, FontStyle.Bold),
                ForeColor = Color.FromArgb(240, 108, 48),
                Location = new Point(14, y),
                AutoSize = true
            });
        }

        private void AddLabel(string text, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                ForeColor = Color.FromArgb(172, 182, 204),
                Location = new Point(14, y),
                AutoSize = true
            });
        }

        private CheckBox AddCheck(string name, string text, int y, bool value)
        {
            var chk = new CheckBox
            {
                Name = name,
                Text = text,
                ForeColor = Color.FromArgb(196, 204, 220),
                Location = new Point(14, y),
                AutoSize = true,
                Checked = value
            };
            Controls.Add(chk);
            return chk;
        }

        private NumericUpDown AddVolume(string name, int y, decimal value)
        {
            var num = new NumericUpDown
            {
                Name = name,
                Minimum = 0m,
                Maximum = 1m,
                Increment = 0.05m,
                DecimalPlaces = 2,
                BackColor = Color.FromArgb(13, 16, 24),
                ForeColor = Color.FromArgb(240, 244, 250),
                Location = new Point(130, y),
                Width = 80,
                Value = value
            };
            Controls.Add(num);
            return num;
        }
    }
}

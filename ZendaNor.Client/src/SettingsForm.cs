using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    /// <summary>
    /// Theme, display size (70% to 200%) and the transfer server's address. OK saves them to the
    /// config and returns DialogResult.OK, for the caller to apply; Cancel changes nothing.
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly ClientConfig _config;
        private readonly ComboBox _cmbTheme;
        private readonly TrackBar _size;
        private readonly Label _lblSize, _lblError;
        private readonly ShardTextBox _txtServerIp, _txtServerPort;

        public SettingsForm(ClientConfig config)
        {
            _config = config;
            ThemePalette p = ThemeManager.Colors;
            Text = "Settings - ZendaNor";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = p.Background;
            float fs = ThemeManager.FontScale;
            int sc(int px) => (int)Math.Round(px * fs);
            ClientSize = new Size(sc(380), sc(400));

            int x = sc(20), w = sc(340), y = sc(16);
            Size captionSize = new Size(sc(240), sc(18));
            Controls.Add(new Label { Text = "Settings", Font = ThemeManager.GetFont(14f, true), ForeColor = p.Accent, BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, sc(30)) });
            y += sc(44);

            Controls.Add(Caption("THEME", x, y, captionSize)); y += sc(20);
            _cmbTheme = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = p.Surface, ForeColor = p.TextPrimary, Font = ThemeManager.GetFont(9.5f), Location = new Point(x, y), Width = w };
            _cmbTheme.Items.AddRange(new object[] { "Dark", "Light", "System" });
            _cmbTheme.SelectedIndex = (int)config.Theme;
            Controls.Add(_cmbTheme); y += sc(40);

            Controls.Add(Caption("DISPLAY SIZE", x, y, captionSize));
            _lblSize = new Label { Font = ThemeManager.GetFont(9.5f, true), ForeColor = p.Accent, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleRight, Location = new Point(x + w - sc(80), y - sc(2)), Size = new Size(sc(80), sc(20)) };
            Controls.Add(_lblSize); y += sc(20);
            _size = new TrackBar { Minimum = 7, Maximum = 20, TickFrequency = 1, BackColor = p.Background, Location = new Point(x, y), Size = new Size(w, sc(36)) };
            _size.Value = Math.Max(7, Math.Min(20, (int)Math.Round(config.FontScale * 10f)));
            _size.ValueChanged += (s, e) => ShowSize();
            Controls.Add(_size); y += sc(50);
            ShowSize();

            Controls.Add(Caption("TRANSFER SERVER ADDRESS", x, y, captionSize)); y += sc(20);
            _txtServerIp = new ShardTextBox { Placeholder = "Empty: ask the registry", Text = config.ServerIp, Location = new Point(x, y), Size = new Size(w - sc(98), sc(34)) };
            _txtServerPort = new ShardTextBox { Placeholder = "Port", Text = config.ServerPort.ToString(), Location = new Point(x + w - sc(90), y), Size = new Size(sc(90), sc(34)) };
            Controls.Add(_txtServerIp);
            Controls.Add(_txtServerPort); y += sc(44);

            _lblError = new Label { Font = ThemeManager.GetFont(9f), ForeColor = p.Error, BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, sc(34)) };
            Controls.Add(_lblError);

            var ok = new ShardButton { Text = "Save", Style = ButtonStyle.Accent, Location = new Point(x + w - sc(110), sc(346)), Size = new Size(sc(110), sc(38)) };
            ok.Click += (s, e) => Save();
            var cancel = new ShardButton { Text = "Cancel", Style = ButtonStyle.Secondary, Location = new Point(x + w - sc(230), sc(346)), Size = new Size(sc(110), sc(38)) };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.Add(ok);
            Controls.Add(cancel);
        }

        private static Label Caption(string text, int x, int y, Size size)
        {
            return new Label { Text = text, Font = ThemeManager.GetFont(8.5f, true), ForeColor = ThemeManager.Colors.TextSecondary, BackColor = Color.Transparent, Location = new Point(x, y), Size = size };
        }

        private void ShowSize()
        {
            _lblSize.Text = (_size.Value * 10) + "%";
        }

        private void Save()
        {
            if (!int.TryParse(_txtServerPort.Text.Trim(), out int port) || port <= 0 || port > 65535)
            {
                _lblError.Text = "The server port must be a number from 1 to 65535.";
                return;
            }
            _config.Theme = (AppTheme)_cmbTheme.SelectedIndex;
            _config.FontScale = _size.Value / 10f;
            _config.ServerIp = _txtServerIp.Text.Trim();
            _config.ServerPort = port;
            try { _config.Save(); } catch { }
            DialogResult = DialogResult.OK;
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    /// <summary>
    /// Asks whether to keep a new display size, counting down. Keep returns DialogResult.OK;
    /// Revert, closing the window or the count reaching zero returns Cancel.
    /// </summary>
    public class DisplaySizeConfirmForm : Form
    {
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private readonly Label _lblCount;
        private int _secondsLeft;

        public DisplaySizeConfirmForm(int seconds)
        {
            _secondsLeft = seconds;
            ThemePalette p = ThemeManager.Colors;
            Text = "Keep this display size? - ZendaNor";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = p.Background;
            float fs = ThemeManager.FontScale;
            int sc(int px) => (int)Math.Round(px * fs);
            ClientSize = new Size(sc(400), sc(170));

            Controls.Add(new Label { Text = "Keep this display size?", Font = ThemeManager.GetFont(13f, true), ForeColor = p.Accent, BackColor = Color.Transparent, Location = new Point(sc(20), sc(18)), Size = new Size(sc(360), sc(30)) });
            _lblCount = new Label { Font = ThemeManager.GetFont(9.5f), ForeColor = p.TextSecondary, BackColor = Color.Transparent, Location = new Point(sc(20), sc(56)), Size = new Size(sc(360), sc(40)) };
            Controls.Add(_lblCount);

            var keep = new ShardButton { Text = "Keep", Style = ButtonStyle.Accent, Location = new Point(sc(270), sc(112)), Size = new Size(sc(110), sc(38)) };
            keep.Click += (s, e) => { DialogResult = DialogResult.OK; };
            var revert = new ShardButton { Text = "Revert", Style = ButtonStyle.Secondary, Location = new Point(sc(150), sc(112)), Size = new Size(sc(110), sc(38)) };
            revert.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.Add(keep);
            Controls.Add(revert);

            ShowCount();
            _timer.Tick += (s, e) =>
            {
                _secondsLeft--;
                ShowCount();
                if (_secondsLeft <= 0) DialogResult = DialogResult.Cancel;
            };
            _timer.Start();
        }

        private void ShowCount()
        {
            _lblCount.Text = "The previous size comes back in " + _secondsLeft + " seconds unless you keep this one.";
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            _timer.Dispose();
            base.OnFormClosed(e);
        }
    }
}

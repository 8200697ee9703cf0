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
            ClientSize = new Size(400, 170);

            Controls.Add(new Label { Text = "Keep this display size?", Font = ThemeManager.GetFont(13f, true), ForeColor = p.Accent, BackColor = Color.Transparent, Location = new Point(20, 18), Size = new Size(360, 30) });
            _lblCount = new Label { Font = ThemeManager.GetFont(9.5f), ForeColor = p.TextSecondary, BackColor = Color.Transparent, Location = new Point(20, 56), Size = new Size(360, 40) };
            Controls.Add(_lblCount);

            var keep = new ShardButton { Text = "Keep", Style = ButtonStyle.Accent, Location = new Point(270, 112), Size = new Size(110, 38) };
            keep.Click += (s, e) => { DialogResult = DialogResult.OK; };
            var revert = new ShardButton { Text = "Revert", Style = ButtonStyle.Secondary, Location = new Point(150, 112), Size = new Size(110, 38) };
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

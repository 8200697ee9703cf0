/*
 * Exercises the client's WinForms windows without a user. It covers ThemeManager's static theme,
 * font scale and ThemeChanged event, ShardTextBox's placeholder, SettingsForm's validation and its
 * save to ClientConfig.ini, label fit at the largest scale, the display-size prompt, SignupForm
 * against a directory from DirectoryClientTests, and MainForm's drop area. Find locates controls
 * by type and by their text, placeholder or Tag. Clicks come from PerformClick, and a drop from a
 * reflected OnDragDrop call. Tests that change static theme state or write the settings file
 * restore or delete them in finally blocks.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using ZendaNor.Client;

namespace ZendaNor.Tests
{
    // The windows' own parts, on the display xvfb-run gives. One class, so the theme's static state
    // is never shared between tests running at once.
    public class WindowsTests
    {
        /// <summary>
        /// Searches only the direct children of parent and returns the first T that match accepts,
        /// or any T when match is null; First throws InvalidOperationException when none does,
        /// failing the test.
        /// </summary>
        private static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control
        {
            return parent.Controls.OfType<T>().First(c => match == null || match(c));
        }

        [Fact]
        public void ThemeAndScaleChangesAreAnnounced()
        {
            int raised = 0;
            // Counts ThemeChanged raises: two ApplyTheme calls and one SetFontScale should give 3.
            EventHandler count = (s, e) => raised++;
            ThemeManager.ThemeChanged += count;
            try
            {
                ThemeManager.ApplyTheme(AppTheme.Light);
                Assert.True(ThemeManager.Colors.Background.GetBrightness() > 0.8f);
                ThemeManager.ApplyTheme(AppTheme.System);
                // System is expected to come out dark on this display, brightness below 0.2.
                Assert.True(ThemeManager.Colors.Background.GetBrightness() < 0.2f);
                ThemeManager.SetFontScale(1.5f);
                using (var font = ThemeManager.GetFont(10f, bold: true))
                {
                    // A 10-point request at scale 1.5 gives 10 x 1.5 = 15 points.
                    Assert.Equal(15f, font.Size);
                    Assert.True(font.Bold);
                }
                Assert.Equal(3, raised);
            }
            finally
            {
                // Drops the handler and restores scale 1 and the dark theme, so later tests start
                // from the same static state.
                ThemeManager.ThemeChanged -= count;
                ThemeManager.SetFontScale(1f);
                ThemeManager.ApplyTheme(AppTheme.Dark);
            }
        }

        [Fact]
        public void PlaceholderIsNeverTheText()
        {
            using (var box = new ShardTextBox { Placeholder = "Username" })
            {
                int changes = 0;
                box.TextChanged += (s, e) => changes++;
                // The placeholder is shown by a child Label, not held in Text, so Text starts
                // empty.
                Assert.Equal("", box.Text);

                box.Text = "alice";
                Assert.Equal("alice", box.Text);
                // Setting Text raises TextChanged exactly once, and the placeholder label hides
                // while there is text and shows again once it is cleared.
                Assert.Equal(1, changes);
                Assert.False(Find<Label>(box).Visible);
                box.Text = "";
                Assert.True(Find<Label>(box).Visible);
            }
        }

        [Fact]
        public void SettingsSaveOnlyAValidServerPort()
        {
            // Saving writes ClientConfig.ini beside the test binaries, so the finally block
            // deletes it.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientConfig.ini");
            var config = new ClientConfig();
            try
            {
                using (var form = new SettingsForm(config))
                {
                    form.Show();
                    Find<ComboBox>(form).SelectedIndex = (int)AppTheme.Light;
                    // Trackbar value 15 comes back from Load as font scale 1.5.
                    Find<TrackBar>(form).Value = 15;
                    Find<ShardTextBox>(form, t => t.Text == config.ServerIp).Text = "localhost";
                    // The port box is found by the 9500 it shows for a default config.
                    ShardTextBox port = Find<ShardTextBox>(form, t => t.Text == "9500");
                    ShardButton save = Find<ShardButton>(form, b => b.Text == "Save");

                    // 70000 is above the highest TCP port, 65535, so Save leaves DialogResult at
                    // None, and the theme picked above has not reached config yet.
                    port.Text = "70000";
                    save.PerformClick();
                    Assert.Equal(DialogResult.None, form.DialogResult);
                    Assert.Equal(AppTheme.Dark, config.Theme);

                    port.Text = "9600";
                    save.PerformClick();
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                }

                // Everything chosen in the form is read back from the file, and ClientId survives
                // the save unchanged.
                ClientConfig saved = ClientConfig.Load();
                Assert.Equal(AppTheme.Light, saved.Theme);
                Assert.Equal(1.5f, saved.FontScale);
                Assert.Equal("localhost", saved.ServerIp);
                Assert.Equal(9600, saved.ServerPort);
                Assert.Equal(config.ClientId, saved.ClientId);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void SettingsAndKeepSizePromptReadWholeAtTheLargestSize()
        {
            ThemeManager.SetFontScale(2f);
            try
            {
                using (var settings = new SettingsForm(new ClientConfig()))
                using (var prompt = new DisplaySizeConfirmForm(15))
                    foreach (Form form in new Form[] { settings, prompt })
                        foreach (Label label in form.Controls.OfType<Label>())
                        {
                            // Each top-level label's text is measured wrapped to the label's
                            // width; it must fit both ways, and the label must end inside the
                            // form.
                            Size need = TextRenderer.MeasureText(label.Text, label.Font, new Size(label.Width, 0), TextFormatFlags.WordBreak);
                            Assert.True(need.Width <= label.Width && need.Height <= label.Height && label.Bottom <= form.ClientSize.Height, label.Text);
                        }
            }
            finally { ThemeManager.SetFontScale(1f); }
        }

        [Fact]
        public void DisplaySizeIsKeptOnlyWhenAsked()
        {
            // Left alone with 1, the prompt closes itself and ShowDialog returns Cancel; with 30
            // the Keep button is clicked once shown, giving OK.
            using (var waited = new DisplaySizeConfirmForm(1))
                Assert.Equal(DialogResult.Cancel, waited.ShowDialog());

            using (var kept = new DisplaySizeConfirmForm(30))
            {
                kept.Shown += (s, e) => Find<ShardButton>(kept, b => b.Text == "Keep").PerformClick();
                Assert.Equal(DialogResult.OK, kept.ShowDialog());
            }
        }

        [Fact]
        public void SignUpRegistersOnlyWhatWasTyped()
        {
            var tests = new DirectoryClientTests();
            try
            {
                using (var form = new SignupForm(new DirectoryClient(tests.Url)))
                {
                    // The signup panel is the form's first child and the verify panel its second.
                    Panel signup = (Panel)form.Controls[0], verify = (Panel)form.Controls[1];
                    Assert.All(signup.Controls.OfType<ShardTextBox>(), box => Assert.Equal("", box.Text));
                    // Shown runs inside ShowDialog's loop, so the boxes found by placeholder are
                    // filled and the first signup button is clicked on the live form.
                    form.Shown += (s, e) =>
                    {
                        Find<ShardTextBox>(signup, b => b.Placeholder == "Pick a username").Text = "carol";
                        Find<ShardTextBox>(signup, b => b.Placeholder == "At least 6 characters").Text = "password1";
                        Find<ShardButton>(signup).PerformClick();
                    };
                    // A 50 ms Windows Forms timer ticks on the UI thread and closes the dialog
                    // once the verify panel shows, which ends ShowDialog.
                    var poll = new Timer { Interval = 50 };
                    poll.Tick += (s, e) => { if (verify.Visible) form.Close(); };
                    poll.Start();
                    form.ShowDialog();
                    poll.Dispose();

                    // The code is the last word of the label announcing it, and a separate
                    // DirectoryClient must accept it.
                    string code = Find<Label>(verify, l => l.Text.Contains("your code is")).Text.Split(' ').Last();
                    Assert.True(new DirectoryClient(tests.Url).VerifyCode("carol", code, out string err), err);
                }
                DirectoryClient bob = tests.SignedIn("bob", "Bob");
                // Bob finds exactly one carol, whose display name is the username because nothing
                // else was typed.
                Assert.Equal("carol", Assert.Single(bob.SearchUsers("carol", out string error)).DisplayName);
            }
            finally { tests.Dispose(); }
        }

        [Fact]
        public void DroppedFolderIsNotSelected()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientConfig.ini");
            try
            {
                using (var main = new MainForm())
                {
                    // The drop area is the BufferedPanel with AllowDrop inside a panel nested
                    // under the form's panels, and that inner panel also holds the file name
                    // label.
                    Control left = main.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<Panel>()).First(p => p.Controls.OfType<BufferedPanel>().Any(d => d.AllowDrop));
                    BufferedPanel drop = Find<BufferedPanel>(left, d => d.AllowDrop);
                    var folder = new DataObject(DataFormats.FileDrop, new[] { Path.GetTempPath() });
                    // OnDragDrop is protected, so reflection calls it with a FileDrop holding the
                    // temp directory, as a dropped folder would arrive.
                    typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(drop, new object[] { new DragEventArgs(folder, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

                    // The label tagged filename stays empty, so the folder was not taken as the
                    // file to send.
                    Assert.Equal("", Find<Label>(left, l => (string)l.Tag == "filename").Text);
                }
            }
            finally { File.Delete(file); }
        }
    }
}

/*
 * Shows the signed-in user's buddies from DirectoryClient.Active, reloads them on a timer, lets
 * the user add a buddy by username through a small modal prompt, and resolves the chosen online
 * buddy to an IP and port. Each directory call runs on a worker thread through Task.Run. After the
 * await, control returns to the UI thread, which checks IsDisposed before touching any control. On
 * a successful lookup the Selected properties are filled and the form closes with DialogResult.OK.
 * Most failures go to the status line; a failed add shows a message box instead. The caller should
 * read the Selected values only after an OK result.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    // Shard Buddies picker: choose a verified contact to send to. Lists buddies (online first),
    // adds one by username, and does the peer-to-peer lookup for the chosen one.
    // Shows a status line explaining failures (not an accepted buddy, offline, not found) instead
    // of silently doing nothing.
    public class BuddyPickerForm : Form
    {
        /// <summary>
        /// These four are set only in TrySelect, right before DialogResult becomes OK. After a
        /// cancel or close, the two strings stay null and the port stays 0.
        /// </summary>
        public string SelectedUsername { get; private set; }
        public string SelectedDisplayName { get; private set; }
        public string SelectedIp { get; private set; }
        public int SelectedPort { get; private set; }

        private ListBox _list;
        private Label _lblStatus;
        private ShardButton _btnAdd, _btnSelect, _btnCancel;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so RefreshBuddies can touch the list
        /// directly when it starts.
        /// </summary>
        private Timer _refreshTimer;
        /// <summary>
        /// Set while a lookup is in flight, so a double-click and the Select button cannot start
        /// two lookups at once.
        /// </summary>
        private bool _busy;

        public BuddyPickerForm()
        {
            BuildUi();
            // RefreshBuddies is async void, so the constructor returns before the first load
            // finishes. The timer then reloads every 8000 ms.
            RefreshBuddies();
            _refreshTimer = new Timer { Interval = 8000 };
            _refreshTimer.Tick += (s, e) => RefreshBuddies();
            _refreshTimer.Start();
        }

        private void BuildUi()
        {
            var col = ThemeManager.Colors;
            float fs = ThemeManager.FontScale;
            // Scales design pixels by the user's FontScale and rounds; for example, at 1.25,
            // sc(400) is 500.
            int sc(int px) => (int)Math.Round(px * fs);

            Text = "Choose a Buddy - ZendaNor";
            FormBorderStyle = FormBorderStyle.Sizable;   // resizable
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = true;
            BackColor = col.Background;
            ClientSize = new Size(sc(400), sc(500));
            MinimumSize = new Size(sc(340), sc(360));

            Controls.Add(new Label
            {
                Text = "Choose a buddy",
                Font = ThemeManager.GetFont(15f, true),
                ForeColor = col.Accent,
                BackColor = Color.Transparent,
                AutoSize = false,
                Location = new Point(sc(20), sc(16)),
                Size = new Size(ClientSize.Width - sc(40), sc(28)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            });
            Controls.Add(new Label
            {
                Text = "Pick someone who's online to send to.",
                Font = ThemeManager.GetFont(9f),
                ForeColor = col.TextSecondary,
                BackColor = Color.Transparent,
                AutoSize = false,
                Location = new Point(sc(20), sc(16) + sc(30)),
                Size = new Size(ClientSize.Width - sc(40), sc(20)),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            });

            // The height leaves 74 px above the list and 86 px below it for the status line and
            // buttons. At scale 1 that is 500 - 74 - 86 = 340 px.
            _list = new ListBox
            {
                DrawMode = DrawMode.OwnerDrawFixed,
                BorderStyle = BorderStyle.None,
                BackColor = col.Surface,
                ForeColor = col.TextPrimary,
                IntegralHeight = false,
                ItemHeight = sc(38),
                Location = new Point(sc(20), sc(74)),
                Size = new Size(ClientSize.Width - sc(40), ClientSize.Height - sc(74) - sc(86)),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _list.DrawItem += List_DrawItem;
            _list.DoubleClick += (s, e) => TrySelect();
            Controls.Add(_list);

            _lblStatus = new Label
            {
                Text = string.Empty,
                Font = ThemeManager.GetFont(8.5f),
                ForeColor = col.TextSecondary,
                BackColor = Color.Transparent,
                AutoSize = false,
                Location = new Point(sc(20), ClientSize.Height - sc(80)),
                Size = new Size(ClientSize.Width - sc(40), sc(18)),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(_lblStatus);

            _btnAdd = new ShardButton { Text = "Add Buddy", Style = ButtonStyle.Secondary, Location = new Point(sc(20), ClientSize.Height - sc(56)), Size = new Size(sc(110), sc(38)), Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            _btnAdd.Click += (s, e) => AddBuddy();
            Controls.Add(_btnAdd);

            // Right-anchored from the right edge. At scale 1 and a width of 400, Cancel spans 190
            // to 280 and Select spans 290 to 380, leaving a 10 px gap.
            _btnCancel = new ShardButton { Text = "Cancel", Style = ButtonStyle.Secondary, Location = new Point(ClientSize.Width - sc(20) - sc(190), ClientSize.Height - sc(56)), Size = new Size(sc(90), sc(38)), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_btnCancel);

            _btnSelect = new ShardButton { Text = "Select", Style = ButtonStyle.Accent, Location = new Point(ClientSize.Width - sc(20) - sc(90), ClientSize.Height - sc(56)), Size = new Size(sc(90), sc(38)), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnSelect.Click += (s, e) => TrySelect();
            Controls.Add(_btnSelect);
        }

        private void List_DrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with index -1, for example when the list is empty, so
            // out-of-range indexes draw nothing.
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            var col = ThemeManager.Colors;
            float fs = ThemeManager.FontScale;
            int sc(int px) => (int)Math.Round(px * fs);

            // Only RefreshBuddies fills the list, and it adds nothing but BuddyInfo objects, so
            // this cast holds.
            var item = (BuddyInfo)_list.Items[e.Index];

            // Selection-aware background
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? col.BackgroundAlt : col.Surface))
                e.Graphics.FillRectangle(bg, e.Bounds);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Presence dot
            int dot = sc(11);
            int dx = e.Bounds.X + sc(14);
            // Centres the dot vertically. With ItemHeight 38 and a dot of 11, dy = Y + 27 / 2 = Y
            // + 13 at scale 1.
            int dy = e.Bounds.Y + (e.Bounds.Height - dot) / 2;
            using (var dotB = new SolidBrush(item.Online ? col.Success : col.TextDisabled))
                e.Graphics.FillEllipse(dotB, dx, dy, dot, dot);

            // Name
            string name = string.IsNullOrEmpty(item.DisplayName) ? item.Username : item.DisplayName;
            using (var f = ThemeManager.GetFont(10.5f))
            using (var textB = new SolidBrush(item.Online ? col.TextPrimary : col.TextDisabled))
                e.Graphics.DrawString(name, f, textB, dx + dot + sc(10), e.Bounds.Y + (e.Bounds.Height - f.Height) / 2);

            // Online status text (right)
            string status = item.Online ? "online" : "offline";
            using (var f = ThemeManager.GetFont(8.5f))
            using (var sb = new SolidBrush(item.Online ? col.Success : col.TextDisabled))
            {
                var sz = e.Graphics.MeasureString(status, f);
                // Right-aligns the status word by measuring it and ending it 14 px before the
                // row's right edge.
                e.Graphics.DrawString(status, f, sb, e.Bounds.Right - sz.Width - sc(14), e.Bounds.Y + (e.Bounds.Height - f.Height) / 2);
            }
        }

        private async void RefreshBuddies()
        {
            var dir = DirectoryClient.Active;
            if (dir == null) { SetStatus("You're not signed in."); return; }

            // GetBuddies blocks on HTTP, so it runs off the UI thread. An out parameter cannot
            // leave the lambda, so the list and error come back together in an anonymous object.
            var result = await Task.Run(() =>
            {
                string err;
                var list = dir.GetBuddies(out err);
                return new { list, err };
            });
            // The form may have closed during the await, and using its disposed controls would
            // throw.
            if (IsDisposed) return;

            // Preserve selection by username across refreshes (the list reorders by presence).
            var prevSelected = (_list.SelectedItem as BuddyInfo)?.Username;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var b in result.list) _list.Items.Add(b);
            _list.EndUpdate();
            // If the previously selected username is gone after the reload, the selection stays
            // cleared.
            if (prevSelected != null)
                for (int i = 0; i < _list.Items.Count; i++)
                    if (((BuddyInfo)_list.Items[i]).Username == prevSelected) { _list.SelectedIndex = i; break; }

            // GetBuddies returns an empty list on failure too, so an empty list shows the
            // directory's error when there is one, and otherwise the add-a-buddy hint.
            if (result.list.Count == 0)
                SetStatus(string.IsNullOrEmpty(result.err) ? "No buddies yet - add one to get started." : result.err);
            else
                SetStatus(null);
        }

        private async void AddBuddy()
        {
            // Prompt returns the trimmed text, or null when the dialog is cancelled or the text is
            // blank.
            string name = Prompt(this, "Add a buddy", "Enter your buddy's username:");
            if (string.IsNullOrWhiteSpace(name)) return;
            var dir = DirectoryClient.Active;
            if (dir == null) return;

            SetStatus("Adding " + name.Trim() + "...");
            var result = await Task.Run(() =>
            {
                string err;
                bool ok = dir.AddBuddy(name.Trim(), out err);
                return new { ok, err };
            });
            if (IsDisposed) return;

            if (!result.ok)
            {
                // A failed add shows a modal box with the directory's message, then clears the
                // "Adding..." status.
                MessageBox.Show(this, result.err ?? "Could not add that buddy.", "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(null);
                return;
            }
            // On success, the reload sets the status line again, which replaces the "Adding..."
            // text.
            RefreshBuddies();
        }

        private async void TrySelect()
        {
            if (_busy) return;
            var sel = _list.SelectedItem as BuddyInfo;
            if (sel == null) { SetStatus("Pick a buddy from the list first."); return; }
            // This uses the presence from the last reload, which may be up to 8 s old. The lookup
            // below checks again.
            if (!sel.Online)
            {
                SetStatus((string.IsNullOrEmpty(sel.DisplayName) ? sel.Username : sel.DisplayName) + " is offline - you can only send to buddies who are online.");
                return;
            }

            var dir = DirectoryClient.Active;
            if (dir == null) return;

            SetBusy(true);
            SetStatus("Locating " + (string.IsNullOrEmpty(sel.DisplayName) ? sel.Username : sel.DisplayName) + "...");

            var result = await Task.Run(() =>
            {
                string err;
                var lk = dir.Lookup(sel.Username, out err);
                return new { lk, err };
            });
            // If the form is already gone, this returns without calling SetBusy(false); nothing
            // reads the flag after disposal.
            if (IsDisposed) return;

            SetBusy(false);
            var lookup = result.lk;
            // On any failure, Lookup returns a default LookupInfo with Found false. The
            // directory's error is shown when there is one.
            if (!lookup.Found) { SetStatus(result.err ?? "Couldn't find that buddy."); return; }
            // The buddy exists but has gone offline, or has no address. The list is reloaded so
            // the presence shown catches up.
            if (!lookup.Online || string.IsNullOrEmpty(lookup.Ip))
            {
                SetStatus("That buddy just went offline.");
                RefreshBuddies();
                return;
            }

            // The display name falls back to the username here, just as it does when drawing, so
            // callers always get a non-empty label.
            SelectedUsername = sel.Username;
            SelectedDisplayName = string.IsNullOrEmpty(sel.DisplayName) ? sel.Username : sel.DisplayName;
            SelectedIp = lookup.Ip;
            SelectedPort = lookup.Port;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Only sets the flag and the wait cursor. The buttons stay enabled, and the _busy check in
        /// TrySelect is what blocks a second lookup.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void SetStatus(string msg)
        {
            // Passing null clears the status line.
            _lblStatus.Text = msg ?? string.Empty;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timer so no reload tick runs once the form has closed.
            _refreshTimer?.Stop();
            _refreshTimer?.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A small themed modal input box. It returns null when closed by Cancel or the window's
        /// close box, or when the text is blank.
        /// </summary>
        private static string Prompt(IWin32Window owner, string title, string message)
        {
            var col = ThemeManager.Colors;
            float fs = ThemeManager.FontScale;
            int sc(int px) => (int)Math.Round(px * fs);

            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.BackColor = col.Background;
                dlg.ClientSize = new Size(sc(360), sc(150));

                var lbl = new Label
                {
                    Text = message,
                    ForeColor = col.TextPrimary,
                    BackColor = Color.Transparent,
                    Font = ThemeManager.GetFont(10f),
                    Location = new Point(sc(16), sc(16)),
                    Size = new Size(sc(328), sc(24))
                };
                var tb = new ShardTextBox { Location = new Point(sc(16), sc(46)), Size = new Size(sc(328), sc(38)), Placeholder = "username" };
                var ok = new ShardButton { Text = "Add", Style = ButtonStyle.Accent, Location = new Point(sc(150), sc(100)), Size = new Size(sc(90), sc(36)) };
                var cancel = new ShardButton { Text = "Cancel", Style = ButtonStyle.Secondary, Location = new Point(sc(250), sc(100)), Size = new Size(sc(90), sc(36)) };

                string result = null;
                // The Add button and the Enter key both store the trimmed text before closing. Any
                // other close leaves result null.
                ok.Click += (s, e) => { result = tb.Text.Trim(); dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                cancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                dlg.Controls.Add(lbl);
                dlg.Controls.Add(tb);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                // KeyPreview lets the dialog see Enter first, so Enter submits even while the text
                // box has focus.
                dlg.KeyPreview = true;
                dlg.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { result = tb.Text.Trim(); dlg.DialogResult = DialogResult.OK; dlg.Close(); } };
                // ShowDialog blocks until the dialog closes. The using block then disposes the
                // dialog and its child controls.
                dlg.ShowDialog(owner);
                return string.IsNullOrWhiteSpace(result) ? null : result;
            }
        }
    }
}

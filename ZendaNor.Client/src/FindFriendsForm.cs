/*
 * Builds a themed dialog where the user searches a user directory and sends a friend request to
 * one of the matches. BuildUi lays the controls out from top to bottom using a running y offset.
 * It wires the Search button and the Enter key to DoSearch, and wires a list double-click and the
 * Send button to SendRequest. Both actions read DirectoryClient.Active, run the blocking directory
 * call on a worker thread, then return to the UI thread to fill the owner-drawn list or report the
 * outcome. The shared _busy flag, set through SetBusy, stops a second action from starting while
 * one is still running.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    // Pick a registered user and send them a friend request.
    public class FindFriendsForm : Form
    {
        private ShardTextBox _search;
        private ShardButton _btnSearch;
        private ListBox _list;
        private Label _lblStatus;
        private ShardButton _btnSend;
        private ShardButton _btnClose;
        /// <summary>
        /// True while a search or request is in flight; both actions return early when it is set,
        /// and SetBusy keeps it in step with the enabled state of the two action buttons.
        /// </summary>
        private bool _busy;

        public FindFriendsForm()
        {
            BuildUi();
        }

        private void BuildUi()
        {
            ThemePalette p = ThemeManager.Colors;
            Font fTitle = ThemeManager.GetFont(13.5f, true);
            Font fSmall = ThemeManager.GetFont(8.5f, false);
            Font fBody = ThemeManager.GetFont(10.5f, false);
            Font fStatus = ThemeManager.GetFont(8.5f, false);

            int pad = 16;
            // Row height is at least 36 px but grows with the body font, so a 17 px font gives
            // max(36, 31) = 36 and a 25 px font gives 39.
            int rowH = Math.Max(36, fBody.Height + 14);
            int itemH = fBody.Height + 12;
            int visible = 6;
            // The list is sized to show six rows without scrolling; with a 17 px body font, itemH
            // is 29 and listH is 174.
            int listH = itemH * visible;
            int btnRowH = rowH;
            int btnSearchW = 88;
            int btnSendW = 132;
            int btnCloseW = 84;
            int formW = 360;
            int titleH = fTitle.Height;
            int smallH = fSmall.Height;
            int statusH = fStatus.Height + 2;

            Text = "Find Friends - ZendaNor";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            // Auto-scaling is off because every size here is already computed from the themed font
            // heights.
            AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = true;
            BackColor = p.Background;
            // The height is the sum of each row and gap in the same order the controls are placed
            // below, so the buttons end 14 px above the bottom edge; changing a gap here means
            // changing the matching y step too.
            int formH = 14 + titleH + 2 + smallH + 12 + rowH + 10 + listH + 8 + statusH + 10 + btnRowH + 14;
            ClientSize = new Size(formW, formH);
            MinimumSize = new Size(330, 320);

            // Controls span the form width less 16 px padding on each side: 360 - 32 = 328.
            int innerW = formW - pad * 2;
            int y = 14;

            Label lblTitle = new Label { Text = "Find friends", Font = fTitle, ForeColor = p.Accent, BackColor = Color.Transparent, AutoSize = false, Location = new Point(pad, y), Size = new Size(innerW, titleH), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(lblTitle);
            y += titleH + 2;
            Label lblSub = new Label { Text = "Search by name or username, then send a request.", Font = fSmall, ForeColor = p.TextSecondary, BackColor = Color.Transparent, AutoSize = false, Location = new Point(pad, y), Size = new Size(innerW, smallH), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(lblSub);
            y += smallH + 12;

            // The search box and the Search button share one row: the box takes innerW less the
            // button and an 8 px gap (328 - 88 - 8 = 232), and the button starts at 360 - 16 - 88
            // = 256.
            _search = new ShardTextBox { Placeholder = "Name or username...", Location = new Point(pad, y), Size = new Size(innerW - btnSearchW - 8, rowH), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(_search);
            _btnSearch = new ShardButton { Text = "Search", Style = ButtonStyle.Accent, Location = new Point(formW - pad - btnSearchW, y), Size = new Size(btnSearchW, rowH), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnSearch.Click += (s, e) => DoSearch();
            Controls.Add(_btnSearch);
            y += rowH + 10;

            int listY = y;
            // The list is the only control anchored on all four sides, so on resize it absorbs the
            // extra height while the status label and buttons, anchored to the bottom, move with
            // the edge.
            _list = new ListBox
            {
                DrawMode = DrawMode.OwnerDrawFixed,
                BorderStyle = BorderStyle.None,
                BackColor = p.Surface,
                ForeColor = p.TextPrimary,
                IntegralHeight = false,
                ItemHeight = itemH,
                Location = new Point(pad, listY),
                Size = new Size(innerW, listH),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            _list.DrawItem += List_DrawItem;
            _list.DoubleClick += (s, e) => SendRequest();
            Controls.Add(_list);
            y += listH + 8;

            _lblStatus = new Label { Text = "Type a name and hit Search.", Font = fStatus, ForeColor = p.TextSecondary, BackColor = Color.Transparent, AutoSize = false, Location = new Point(pad, y), Size = new Size(innerW, statusH), TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(_lblStatus);
            int btnY = y + statusH + 10;

            _btnSend = new ShardButton { Text = "Send Request", Style = ButtonStyle.Accent, Location = new Point(formW - pad - btnSendW, btnY), Size = new Size(btnSendW, btnRowH), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnSend.Click += (s, e) => SendRequest();
            Controls.Add(_btnSend);

            // Close sits left of Send with an 8 px gap: 360 - 16 - 132 - 8 - 84 = 120.
            _btnClose = new ShardButton { Text = "Close", Style = ButtonStyle.Secondary, Location = new Point(formW - pad - btnSendW - 8 - btnCloseW, btnY), Size = new Size(btnCloseW, btnRowH), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_btnClose);

            // KeyPreview lets the form see Enter before the child control; the handler searches
            // only when the search box has focus, and marks the key handled.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && _search.Focused) { e.Handled = true; DoSearch(); } };
        }

        // --- listbox rows --------------------------------------------------------

        private void List_DrawItem(object sender, DrawItemEventArgs e)
        {
            // The ListBox can ask to draw index -1, for example when it is empty, so out-of-range
            // indexes draw nothing.
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            ThemePalette p = ThemeManager.Colors;
            float scale = ThemeManager.FontScale;
            // Insets and the dot size follow the theme's font scale, rounded to whole pixels, so
            // 11 px at scale 1.25 becomes 14.
            Func<int, int> sc = delegate (int px) { return (int)Math.Round(px * scale); };
            UserMatch m = (UserMatch)_list.Items[e.Index];

            using (SolidBrush bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? p.BackgroundAlt : p.Surface))
                e.Graphics.FillRectangle(bg, e.Bounds);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            int dot = sc(11);
            int dotX = e.Bounds.X + sc(14);
            int dotY = e.Bounds.Y + (e.Bounds.Height - dot) / 2;
            // The presence dot uses the Success colour when the user is online and the Error
            // colour when offline, centred vertically in the row.
            using (SolidBrush db = new SolidBrush(m.Online ? p.Success : p.Error))
                e.Graphics.FillEllipse(db, dotX, dotY, dot, dot);

            // Users without a display name are shown by their username.
            string name = string.IsNullOrEmpty(m.DisplayName) ? m.Username : m.DisplayName;
            using (Font nf = ThemeManager.GetFont(10.5f, false))
            using (SolidBrush nb = new SolidBrush(p.TextPrimary))
                e.Graphics.DrawString(name, nf, nb, dotX + dot + sc(10), e.Bounds.Y + (e.Bounds.Height - nf.Height) / 2);

            // The tag puts friendship before presence: a buddy shows "friend" in the accent colour
            // whatever their state, and everyone else shows "online" or "offline".
            string tag = m.IsBuddy ? "friend" : (m.Online ? "online" : "offline");
            Color tagC = m.IsBuddy ? p.Accent : (m.Online ? p.Success : p.TextDisabled);
            using (Font tf = ThemeManager.GetFont(8.5f, false))
            using (SolidBrush tb = new SolidBrush(tagC))
            {
                SizeF ts = e.Graphics.MeasureString(tag, tf);
                // The tag is measured so its right edge sits sc(14) in from the row's right,
                // mirroring the dot's left inset.
                e.Graphics.DrawString(tag, tf, tb, e.Bounds.Right - ts.Width - sc(14), e.Bounds.Y + (e.Bounds.Height - tf.Height) / 2);
            }
        }

        // --- actions -------------------------------------------------------------

        private async void DoSearch()
        {
            // Enter in the search box still reaches here while a search runs.
            if (_busy) return;
            // Null text counts as empty, and surrounding spaces are trimmed before the query is
            // sent.
            string q = (_search.Text ?? string.Empty).Trim();   // empty -> everyone
            DirectoryClient dir = DirectoryClient.Active;
            if (dir == null) { SetStatus("You're not signed in."); return; }
            SetBusy(true);
            SetStatus(q.Length == 0 ? "Showing everyone..." : "Searching for \"" + q + "\"...");
            // SearchUsers blocks, so it runs on the thread pool; the anonymous object carries both
            // the list and the out error back, since an out value cannot be returned from the task
            // directly.
            var result = await System.Threading.Tasks.Task.Run(delegate ()
            {
                string err;
                System.Collections.Generic.List<UserMatch> list = dir.SearchUsers(q, out err);
                return new { list = list, err = err };
            });
            // The await resumes on the UI thread; if the form was closed meanwhile, the result is
            // dropped rather than touching disposed controls.
            if (IsDisposed) return;
            SetBusy(false);

            // BeginUpdate and EndUpdate keep the list from repainting once per added item.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (UserMatch m in result.list) _list.Items.Add(m);
            _list.EndUpdate();
            // For an empty result, the directory's error wins, then a no-users message for an
            // empty query, then a no-match message quoting the query.
            if (result.list.Count == 0)
                SetStatus(!string.IsNullOrEmpty(result.err) ? result.err : (q.Length == 0 ? "No other users yet." : ("No one matches \"" + q + "\".")));
            else
                SetStatus(result.list.Count + " found - pick one and send a request.");
        }

        private async void SendRequest()
        {
            if (_busy) return;
            // With nothing selected, the cast yields null and the user only gets a status hint.
            UserMatch m = _list.SelectedItem as UserMatch;
            if (m == null) { SetStatus("Pick someone from the list first."); return; }
            string who = string.IsNullOrEmpty(m.DisplayName) ? m.Username : m.DisplayName;
            // Existing buddies are stopped with an information box before any directory call.
            if (m.IsBuddy)
            {
                MessageBox.Show(this, who + " is already your buddy - you don't need to add them again.", "Already friends - ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DirectoryClient dir = DirectoryClient.Active;
            // With no active directory client the request is dropped without a message, unlike
            // DoSearch, which reports it in the status label.
            if (dir == null) return;

            SetBusy(true);
            SetStatus("Sending a request to " + who + "...");
            var result = await System.Threading.Tasks.Task.Run(delegate ()
            {
                string err;
                // The request is addressed by Username, not by the display name shown in the list.
                bool ok = dir.SendFriendRequest(m.Username, out err);
                return new { ok = ok, err = err };
            });
            if (IsDisposed) return;
            SetBusy(false);

            // On failure the status label keeps its "Sending" text and the error shows in a
            // warning box, with a generic message when err is null.
            if (!result.ok)
            {
                MessageBox.Show(this, result.err ?? "Could not send the request.", "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The wording depends on the Online flag captured when the search ran, not on a fresh
            // check.
            SetStatus(m.Online ? ("Request sent to " + who + ". They'll get a prompt to accept.") : ("Request sent to " + who + ". They'll see it next time they sign in."));
        }

        /// <summary>
        /// Callers set busy before starting work and clear it once the await returns; Close stays
        /// enabled throughout.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _btnSearch.Enabled = !busy;
            _btnSend.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void SetStatus(string msg)
        {
            // A null message clears the label instead of leaving old text.
            _lblStatus.Text = msg ?? string.Empty;
        }
    }
}

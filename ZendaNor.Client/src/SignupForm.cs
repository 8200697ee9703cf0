/*
 * A two-step account-creation dialog. The first panel collects a username, a password and contact
 * fields. DoCreate checks lengths and sends the trimmed values to DirectoryClient.Register on a
 * pool thread, then either closes with OK or swaps to a second panel that takes a confirmation
 * code. DoVerify sends that code with CreatedUsername to VerifyCode, so it depends on DoCreate
 * having succeeded first. Both flows share the _busy flag through SetBusy, which keeps a second
 * request from starting while one is pending, and the Return key routes to whichever panel is
 * visible.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    public class SignupForm : Form
    {
        /// <summary>
        /// Supplied by the caller and used for both Register and VerifyCode; the form never creates
        /// one itself.
        /// </summary>
        private readonly DirectoryClient _directory;

        /// <summary>
        /// Both panels sit at (0,0) and fill the client area, so exactly one of them is shown at a
        /// time; DoCreate flips their Visible flags.
        /// </summary>
        private Panel _pnlSignup, _pnlVerify;
        private ShardTextBox _txtUser, _txtPass, _txtName, _txtEmail, _txtAddr, _txtCity, _txtState, _txtZip, _txtPhone;
        private ShardTextBox _txtCode;
        private Label _lblError, _lblVerifyMsg, _lblDevCode, _lblVerifyError;
        private ShardButton _btnCreate, _btnConfirm;
        /// <summary>
        /// True while a background call is pending; DoCreate and DoVerify return at once when it is
        /// set, so Enter or a second click during a request does nothing.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Set only after Register succeeds, before closing or switching panels; DoVerify sends it
        /// to VerifyCode, and the caller can read it once the dialog returns OK.
        /// </summary>
        public string CreatedUsername { get; private set; }

        public SignupForm(DirectoryClient directory)
        {
            _directory = directory;
            BuildUi();
        }

        private void BuildUi()
        {
            var p = ThemeManager.Colors;
            Text = "ZendaNor - Create Account"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = true;
            // ClientSize must be set before the panels are built, because both panels copy
            // ClientSize and centre their labels on its width.
            ClientSize = new Size(460, 660); BackColor = p.Background;

            BuildSignupPanel(p);
            BuildVerifyPanel(p);

            // KeyPreview lets the form see Return before the focused text box does, and e.Handled
            // keeps the key from reaching that control.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; if (_pnlVerify.Visible) DoVerify(); else DoCreate(); } };
        }

        private void BuildSignupPanel(ThemePalette p)
        {
            _pnlSignup = new Panel { Location = new Point(0, 0), Size = ClientSize, BackColor = Color.Transparent };
            Controls.Add(_pnlSignup);

            // A 340-pixel column with a 60-pixel margin centres the fields in the 460-pixel width:
            // 60 + 340 + 60 = 460.
            int x = 60, w = 340;
            var lblHead = new Label { Text = "Create a free account", Font = ThemeManager.GetFont(18, true), ForeColor = p.Accent, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 22), Size = new Size(ClientSize.Width, 34) };
            _pnlSignup.Controls.Add(lblHead);

            var lblSub = new Label { Text = "1 GB of encrypted transfers a month, free.", Font = ThemeManager.GetFont(9.5f, false), ForeColor = p.TextSecondary, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 58), Size = new Size(ClientSize.Width, 20) };
            _pnlSignup.Controls.Add(lblSub);

            // cy is the running top edge; each Field call adds 66 (20 for the caption, 46 for the
            // box), so the username caption is at 92, its box at 112 and the next caption at 158.
            int cy = 92;
            _txtUser  = Field(_pnlSignup, "USERNAME", x, ref cy, w, "Pick a username");
            _txtPass  = Field(_pnlSignup, "PASSWORD (shown so you can read it)", x, ref cy, w, "At least 6 characters");
            _txtName  = Field(_pnlSignup, "FULL NAME", x, ref cy, w, "First and last name");
            _txtEmail = Field(_pnlSignup, "EMAIL", x, ref cy, w, "you@example.com");
            _txtAddr  = Field(_pnlSignup, "STREET ADDRESS", x, ref cy, w, "123 Main St");

            var lblCityHead = new Label { Text = "CITY  /  STATE  /  ZIP", Font = ThemeManager.GetFont(8.5f, true), ForeColor = p.TextSecondary, BackColor = Color.Transparent, Location = new Point(x, cy), Size = new Size(w, 18) };
            _pnlSignup.Controls.Add(lblCityHead); cy += 20;
            // City, state and zip share one row: 170 + 8 + 60 + 8 + 94 = 340, matching w, which is
            // where the offsets 178 and 246 come from.
            _txtCity  = new ShardTextBox { Location = new Point(x, cy), Size = new Size(170, 38), Placeholder = "City" };
            _txtState = new ShardTextBox { Location = new Point(x + 178, cy), Size = new Size(60, 38), Placeholder = "ST" };
            _txtZip   = new ShardTextBox { Location = new Point(x + 246, cy), Size = new Size(94, 38), Placeholder = "ZIP" };
            _pnlSignup.Controls.Add(_txtCity); _pnlSignup.Controls.Add(_txtState); _pnlSignup.Controls.Add(_txtZip); cy += 46;

            _txtPhone = Field(_pnlSignup, "PHONE", x, ref cy, w, "(555) 555-1234");

            _lblError = new Label { Text = "", Font = ThemeManager.GetFont(9, false), ForeColor = p.Error, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(x, cy), Size = new Size(w, 32), Visible = false };
            _pnlSignup.Controls.Add(_lblError); cy += 34;

            // After five fields, the city row and the phone field, cy reaches 588 here, so the
            // 44-pixel button ends at 632, inside the 660-pixel height; more fields would need a
            // taller ClientSize.
            _btnCreate = new ShardButton { Text = "Create account", Style = ButtonStyle.Accent, Location = new Point(x, cy), Size = new Size(w, 44) };
            _btnCreate.Click += (s, e) => DoCreate();
            _pnlSignup.Controls.Add(_btnCreate);
        }

        private void BuildVerifyPanel(ThemePalette p)
        {
            _pnlVerify = new Panel { Location = new Point(0, 0), Size = ClientSize, BackColor = Color.Transparent, Visible = false };
            Controls.Add(_pnlVerify);

            int x = 60, w = 340;
            var lblHead = new Label { Text = "Check your email", Font = ThemeManager.GetFont(18, true), ForeColor = p.Accent, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(0, 120), Size = new Size(ClientSize.Width, 34) };
            _pnlVerify.Controls.Add(lblHead);

            _lblVerifyMsg = new Label { Text = "Enter the 6-digit code to finish.", Font = ThemeManager.GetFont(10, false), ForeColor = p.TextSecondary, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(40, 158), Size = new Size(ClientSize.Width - 80, 44) };
            _pnlVerify.Controls.Add(_lblVerifyMsg);

            // Stays hidden unless Register returns a non-empty DevCode.
            _lblDevCode = new Label { Text = "", Font = ThemeManager.GetFont(9.5f, true), ForeColor = p.Success, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Location = new Point(40, 206), Size = new Size(ClientSize.Width - 80, 22), Visible = false };
            _pnlVerify.Controls.Add(_lblDevCode);

            var lblLabel = new Label { Text = "CONFIRMATION CODE", Font = ThemeManager.GetFont(8.5f, true), ForeColor = p.TextSecondary, BackColor = Color.Transparent, Location = new Point(x, 240), Size = new Size(w, 18) };
            _pnlVerify.Controls.Add(lblLabel);

            // The placeholder shows six digits, but DoVerify only rejects empty input; length and
            // format are left to VerifyCode.
            _txtCode = new ShardTextBox { Location = new Point(x, 260), Size = new Size(w, 44), Placeholder = "000000" };
            _pnlVerify.Controls.Add(_txtCode);

            _lblVerifyError = new Label { Text = "", Font = ThemeManager.GetFont(9, false), ForeColor = p.Error, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, Location = new Point(x, 312), Size = new Size(w, 32), Visible = false };
            _pnlVerify.Controls.Add(_lblVerifyError);

            _btnConfirm = new ShardButton { Text = "Confirm account", Style = ButtonStyle.Accent, Location = new Point(x, 350), Size = new Size(w, 44) };
            _btnConfirm.Click += (s, e) => DoVerify();
            _pnlVerify.Controls.Add(_btnConfirm);
        }

        /// <summary>
        /// Adds a caption and a text box at (x, y) and moves y down by 66 so the next call lands
        /// below; value fills the box only when it is non-empty.
        /// </summary>
        private ShardTextBox Field(Panel panel, string label, int x, ref int y, int w, string placeholder, string value = "")
        {
            var lbl = new Label { Text = label, Font = ThemeManager.GetFont(8.5f, true), ForeColor = ThemeManager.Colors.TextSecondary, BackColor = Color.Transparent, Location = new Point(x, y), Size = new Size(w, 18) };
            panel.Controls.Add(lbl); y += 20;
            var t = new ShardTextBox { Location = new Point(x, y), Size = new Size(w, 38), Placeholder = placeholder };
            if (!string.IsNullOrEmpty(value)) t.Text = value;
            panel.Controls.Add(t); y += 46;
            return t;
        }

        /// <summary>
        /// Validation runs before the busy state is set, so a rejected attempt never disables the
        /// buttons.
        /// </summary>
        private async void DoCreate()
        {
            if (_busy) return;
            string user = (_txtUser.Text ?? "").Trim();
            // Unlike the username, the password is not trimmed, so leading or trailing spaces
            // count toward its six characters.
            string pass = _txtPass.Text ?? "";
            // The length is taken after trimming: " ab " becomes "ab", which has 2 characters and
            // is rejected.
            if (user.Length < 3) { ShowError("Choose a username of at least 3 characters."); return; }
            if (pass.Length < 6) { ShowError("Your password must be at least 6 characters."); return; }
            ShowError(null); SetBusy(true);

            // The field values are read here, on the UI thread that owns the text boxes; the pool
            // thread gets only the copies.
            string email = (_txtEmail.Text ?? "").Trim(), name = (_txtName.Text ?? "").Trim(), addr = (_txtAddr.Text ?? "").Trim(),
                   city = (_txtCity.Text ?? "").Trim(), state = (_txtState.Text ?? "").Trim(), zip = (_txtZip.Text ?? "").Trim(), phone = (_txtPhone.Text ?? "").Trim();
            // Register blocks, so it runs on a pool thread; the await resumes on the UI thread,
            // where the controls below can be touched.
            RegisterResult res = await Task.Run(() =>
                _directory.Register(user, pass, email, name, addr, city, state, zip, phone));
            // The dialog may be closed while Register runs, and its controls must not be used
            // after disposal.
            if (IsDisposed) return;
            // Busy is cleared before the result is checked, so the buttons come back on failure as
            // well as on success.
            SetBusy(false);

            if (!res.Ok) { ShowError(res.Error ?? "Could not create the account."); return; }

            CreatedUsername = user;
            // Accounts that need no confirmation finish here; the verify panel is never shown.
            if (!res.NeedsVerification)
            {
                MessageBox.Show(this, "Your account is ready. You can sign in now.", "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK; Close();
                return;
            }

            // The address is named only when one was typed; an empty email falls back to a general
            // message.
            _lblVerifyMsg.Text = email.Length > 0 ? "We sent a 6-digit code to " + email + ". Enter it below to finish." : "Enter the 6-digit confirmation code to finish.";
            if (!string.IsNullOrEmpty(res.DevCode))
            {
                _lblDevCode.Text = "Dev mode (email not set up yet) - your code is " + res.DevCode;
                _lblDevCode.Visible = true;
            }
            // The panels are swapped after SetBusy(false), so the next SetBusy call sees the
            // verify panel visible and relabels the confirm button instead of the create button.
            _pnlSignup.Visible = false; _pnlVerify.Visible = true;
            _txtCode.Focus();
        }

        private async void DoVerify()
        {
            if (_busy) return;
            string code = (_txtCode.Text ?? "").Trim();
            if (code.Length == 0) { ShowVerifyError("Enter the code from your email."); return; }
            ShowVerifyError(null); SetBusy(true);

            (bool ok, string err) = await Task.Run(() =>
            {
                // An out parameter cannot leave the lambda directly, so the result and the error
                // message travel back as a tuple.
                string e; bool r = _directory.VerifyCode(CreatedUsername, code, out e); return (r, e);
            });
            // Same disposal guard as in DoCreate, since the form can close during the call.
            if (IsDisposed) return;
            SetBusy(false);

            // A null error from VerifyCode falls back to a generic mismatch message.
            if (!ok) { ShowVerifyError(err ?? "That code didn't match."); return; }

            MessageBox.Show(this, "Your account is confirmed. You can sign in now.", "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Both buttons are enabled or disabled together, but only the button on the visible panel
        /// is relabelled, so the hidden one keeps its normal text.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (_btnCreate != null) _btnCreate.Enabled = !busy;
            if (_btnConfirm != null) _btnConfirm.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
            if (_btnCreate != null && _pnlSignup.Visible) _btnCreate.Text = busy ? "Creating..." : "Create account";
            if (_btnConfirm != null && _pnlVerify.Visible) _btnConfirm.Text = busy ? "Confirming..." : "Confirm account";
        }

        private void ShowError(string msg)
        {
            // Null or empty both hide and clear the label; DoCreate calls this with null to wipe
            // the previous error before each attempt.
            if (string.IsNullOrEmpty(msg)) { _lblError.Visible = false; _lblError.Text = ""; return; }
            _lblError.Text = msg; _lblError.Visible = true;
        }

        private void ShowVerifyError(string msg)
        {
            if (string.IsNullOrEmpty(msg)) { _lblVerifyError.Visible = false; _lblVerifyError.Text = ""; return; }
            _lblVerifyError.Text = msg; _lblVerifyError.Visible = true;
        }
    }
}

/*
 * Provides a modal sign-in dialog. The constructor builds the controls and, when the config asks
 * for it, prefills the saved username; OnShown then focuses the password box or the username box.
 * The button and the Enter key both run DoSignIn. It validates the input, disables the inputs,
 * calls DirectoryClient.Login on a thread-pool task, and then either stores the remember choice in
 * ClientConfig and closes with DialogResult.OK, or shows the error and clears the password. The
 * sign-up link opens SignupForm and, if an account is created, prefills its username.
 */
using System;

namespace ZendaNor.Client;

public class LoginForm : System.Windows.Forms.Form
{
    private readonly DirectoryClient _directory;
    private readonly ClientConfig _config;
    private ShardTextBox _txtUser = null!;
    private ShardTextBox _txtPass = null!;
    private System.Windows.Forms.CheckBox _chkRemember = null!;
    private System.Windows.Forms.Label _lblError = null!;
    private ShardButton _btnSignIn = null!;
    /// <summary>
    /// Set in the constructor and acted on in OnShown, because a control on a form that isn't shown
    /// yet can't take focus.
    /// </summary>
    private bool _focusPassword;
    /// <summary>
    /// The idle button caption, restored by SetBusy(false).
    /// </summary>
    private string _signInText = "Sign In";

    public LoginForm(DirectoryClient directory, ClientConfig config)
    {
        _directory = directory;
        _config = config;
        BuildUi();

        // The saved name is used only when SaveCredentials is set and a non-empty name was stored.
        if (_config.SaveCredentials && !string.IsNullOrEmpty(_config.LastUsername))
        {
            _txtUser.Text = _config.LastUsername;
            _chkRemember.Checked = true;
            _focusPassword = true;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_focusPassword)
            _txtPass.Focus();
        else
            _txtUser.Focus();
    }

    private void BuildUi()
    {
        ThemePalette colors = ThemeManager.Colors;

        Text = "ZendaNor - Sign In";
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        // ClientSize is set before the labels below read ClientSize.Width, so those labels span
        // the full 460 px and centre their text.
        ClientSize = new System.Drawing.Size(460, 500);
        BackColor = colors.Background;

        var brand = new System.Windows.Forms.Label
        {
            Text = "ZendaNor",
            Font = ThemeManager.GetFont(24f, bold: true),
            ForeColor = colors.Accent,
            BackColor = System.Drawing.Color.Transparent,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Location = new System.Drawing.Point(0, 34),
            Size = new System.Drawing.Size(ClientSize.Width, 46),
        };
        Controls.Add(brand);

        var subtitle = new System.Windows.Forms.Label
        {
            Text = "Sign in to send and receive files",
            Font = ThemeManager.GetFont(10f),
            ForeColor = colors.TextSecondary,
            BackColor = System.Drawing.Color.Transparent,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Location = new System.Drawing.Point(0, 84),
            Size = new System.Drawing.Size(ClientSize.Width, 22),
        };
        Controls.Add(subtitle);

        // Fields start at 70 and are 320 wide, leaving 70 px on each side of the 460 px client
        // area.
        int fieldX = 70;
        int fieldW = 320;

        Controls.Add(MakeFieldLabel("USERNAME", fieldX, 132));
        _txtUser = new ShardTextBox
        {
            Location = new System.Drawing.Point(fieldX, 154),
            Size = new System.Drawing.Size(fieldW, 40),
            Placeholder = "Username",
        };
        Controls.Add(_txtUser);

        Controls.Add(MakeFieldLabel("PASSWORD", fieldX, 206));
        _txtPass = new ShardTextBox
        {
            Location = new System.Drawing.Point(fieldX, 228),
            Size = new System.Drawing.Size(fieldW, 40),
            Placeholder = "Password",
            UsePasswordChar = true,
        };
        Controls.Add(_txtPass);

        _chkRemember = new System.Windows.Forms.CheckBox
        {
            Text = "Remember my username",
            Font = ThemeManager.GetFont(9f),
            ForeColor = colors.TextSecondary,
            BackColor = System.Drawing.Color.Transparent,
            FlatStyle = System.Windows.Forms.FlatStyle.Flat,
            AutoSize = true,
            Location = new System.Drawing.Point(fieldX - 2, 278),
        };
        Controls.Add(_chkRemember);

        // Hidden until ShowError receives text.
        _lblError = new System.Windows.Forms.Label
        {
            Text = string.Empty,
            Font = ThemeManager.GetFont(9f),
            ForeColor = colors.Error,
            BackColor = System.Drawing.Color.Transparent,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Location = new System.Drawing.Point(fieldX, 308),
            Size = new System.Drawing.Size(fieldW, 34),
            Visible = false,
        };
        Controls.Add(_lblError);

        _btnSignIn = new ShardButton
        {
            Text = _signInText,
            Style = ButtonStyle.Accent,
            Location = new System.Drawing.Point(fieldX, 348),
            Size = new System.Drawing.Size(fieldW, 46),
        };
        // The button and the Enter key share DoSignIn. Its Enabled check stops a second attempt
        // while one is running.
        _btnSignIn.Click += (_, __) => DoSignIn();
        Controls.Add(_btnSignIn);

        var signupLink = new System.Windows.Forms.LinkLabel
        {
            Text = "New here? Create a free account",
            Font = ThemeManager.GetFont(9f),
            LinkColor = colors.Accent,
            ActiveLinkColor = colors.AccentHover,
            LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline,
            BackColor = System.Drawing.Color.Transparent,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Location = new System.Drawing.Point(0, 410),
            Size = new System.Drawing.Size(ClientSize.Width, 22),
        };
        signupLink.LinkClicked += (_, __) => OpenSignup();
        Controls.Add(signupLink);

        var dirLabel = new System.Windows.Forms.Label
        {
            Text = "Connecting to " + _config.DirectoryUrl,
            Font = ThemeManager.GetFont(8f),
            ForeColor = colors.TextDisabled,
            BackColor = System.Drawing.Color.Transparent,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Location = new System.Drawing.Point(0, 452),
            Size = new System.Drawing.Size(ClientSize.Width, 18),
        };
        Controls.Add(dirLabel);

        // With no AcceptButton and KeyPreview on, the form's KeyDown sees Return before the
        // focused control does. Setting Handled keeps the key from being processed further.
        AcceptButton = null;
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                e.Handled = true;
                DoSignIn();
            }
        };
    }

    private System.Windows.Forms.Label MakeFieldLabel(string text, int x, int y)
    {
        return new System.Windows.Forms.Label
        {
            Text = text,
            Font = ThemeManager.GetFont(8.5f, bold: true),
            ForeColor = ThemeManager.Colors.TextSecondary,
            BackColor = System.Drawing.Color.Transparent,
            Location = new System.Drawing.Point(x, y),
            Size = new System.Drawing.Size(320, 18),
        };
    }

    private async void DoSignIn()
    {
        // While a login is in flight, SetBusy has disabled the button, so a repeated Enter press
        // returns here.
        if (!_btnSignIn.Enabled)
            return;

        // The username is trimmed but the password is used exactly as typed.
        string user = _txtUser.Text.Trim();
        string pass = _txtPass.Text;
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            ShowError("Enter your username and password.");
            return;
        }

        ShowError(null);
        SetBusy(true);
        // The blocking Login call runs on the thread pool so the window stays responsive. The
        // anonymous object carries both the flag and the out error back. The continuation resumes
        // on the UI thread, where the controls can be touched.
        var result = await System.Threading.Tasks.Task.Run(() =>
        {
            string? err;
            bool ok = _directory.Login(user, pass, out err);
            return new { ok, err };
        });

        // If the form was closed during the await, stop before touching its controls.
        if (IsDisposed)
            return;

        if (result.ok)
        {
            // Remember the username if requested.
            _config.SaveCredentials = _chkRemember.Checked;
            // Unchecking the box clears any previously saved name.
            _config.LastUsername = _chkRemember.Checked ? user : string.Empty;
            // A failure to save is swallowed, so the sign-in still completes.
            try { _config.Save(); } catch { }
            // The caller of ShowDialog reads OK as a successful sign-in.
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
        else
        {
            // The inputs are re-enabled first so the password box can take focus below.
            SetBusy(false);
            ShowError(result.err ?? "Sign in failed.");
            _txtPass.Text = string.Empty;
            _txtPass.Focus();
        }
    }

    /// <summary>
    /// Toggles every input together, the button caption and the wait cursor.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _btnSignIn.Enabled = !busy;
        _btnSignIn.Text = busy ? "Signing in..." : _signInText;
        _txtUser.Enabled = !busy;
        _txtPass.Enabled = !busy;
        _chkRemember.Enabled = !busy;
        Cursor = busy ? System.Windows.Forms.Cursors.WaitCursor : System.Windows.Forms.Cursors.Default;
    }

    private void ShowError(string? message)
    {
        // Null or empty hides the label and clears its text; DoSignIn passes null to clear an
        // earlier error.
        if (string.IsNullOrEmpty(message))
        {
            _lblError.Visible = false;
            _lblError.Text = string.Empty;
        }
        else
        {
            _lblError.Text = message;
            _lblError.Visible = true;
        }
    }

    private void OpenSignup()
    {
        // The dialog is disposed when ShowDialog returns.
        using (var dlg = new SignupForm(_directory))
        {
            // Prefill happens only when sign-up reports OK and a non-empty created username.
            if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(dlg.CreatedUsername))
            {
                // Prefill the new account so the user can sign in straight away.
                _txtUser.Text = dlg.CreatedUsername;
                _txtPass.Text = string.Empty;
                ShowError(null);
                _txtPass.Focus();
            }
        }
    }
}

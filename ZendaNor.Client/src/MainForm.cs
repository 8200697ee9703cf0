/*
 * Main client window: it builds every control in code, sends a chosen file to another user, and
 * runs the listener that receives files. Layout is recomputed from the client size on every
 * resize, theme change or visibility change, and every pixel constant is multiplied by
 * ThemeManager.FontScale through Sc. A send runs in this order. Recipient resolution and checks
 * happen on the UI thread. A background task then checks the quota, asks the peer to accept,
 * prepares shards with ShardEngine and uploads them in parallel, and pushes progress back through
 * the Invoke-based setters. Receiving starts in OnShown, after sign-in has set
 * DirectoryClient.Active. PeerReceiver callbacks are marshalled back to the UI thread before they
 * touch any control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZendaNor.Shared;

namespace ZendaNor.Client
{
    public class MainForm : Form
    {
        /// <summary>
        /// The same constant goes to ShardEngine.PrepareTransfer whenever the password box is
        /// unticked, and to every PeerReceiver as its password. Unprotected sends and receives
        /// therefore both use this one value, and it must stay identical on every client that
        /// exchanges files.
        /// </summary>
        private const string NoPasswordSentinel = "ZendaNorDefault_NoPassword_v1";

        /// <summary>
        /// Loaded once and shared by reference. SettingsForm edits this instance, and the Settings
        /// handler then reads Theme and FontScale back from it, so there is no second copy to keep
        /// in sync.
        /// </summary>
        private readonly ClientConfig _config;
        /// <summary>
        /// Built from the same config. The Settings handler calls ResetServerAddress on it after
        /// every confirmed dialog, and each send sets the peer endpoint on it before any request.
        /// </summary>
        private readonly TransferClient _transferClient;
        /// <summary>
        /// Stays null until StartReceiving has a receiver that is confirmed listening. The null
        /// check in StartReceiving depends on this, so a second call cannot bind another port.
        /// ShowReceiveStatus also treats null as "not running".
        /// </summary>
        private PeerReceiver _listener;

        // ── Controls ───────────────────────────────────────────────────
        private Panel pnlTop, pnlMain, pnlLeft, pnlRight, pnlStats, pnlLeds;
        /// <summary>
        /// lblVer and lblClientId carry Tag "dim", and OnThemeChanged colours every top-bar label
        /// by that tag.
        /// </summary>
        private Label lblLogo, lblVer, lblClientId;
        /// <summary>
        /// The text of txtRecipient is the recipient name sent to ShardEngine. Editing it clears
        /// any buddy-picked endpoint.
        /// </summary>
        private ShardTextBox txtRecipient, txtPassword;
        private CheckBox chkPassword;
        private ComboBox cmbEncryption;
        private Label lblEncHint;
        private TrackBar threadSlider;
        private Label lblThreadVal;
        /// <summary>
        /// pbCurrent shows encryption progress and is hidden once upload starts. pbTransfer is
        /// reused for sharding progress and then for upload progress.
        /// </summary>
        private ProgressBar pbTransfer, pbCurrent;
        private Label lblEncCap, lblOverallCap;
        private Label lblStatLine, lblStatus;
        private Label lblPubIpCap, lblPubIp;
        /// <summary>
        /// btnCancel only joins the bottom row while a transfer runs. DoLayout splits the row into
        /// three columns when it is visible and into two when it is not.
        /// </summary>
        private ShardButton btnSend, btnInbox, btnChooseBuddy, btnFindFriends, btnSettings, btnCancel;
        /// <summary>
        /// cmbTheme and fontSlider are never shown. They only mirror the saved theme and scale so
        /// the theme code has controls to read and colour.
        /// </summary>
        private ComboBox cmbTheme;
        private TrackBar fontSlider;

        // Section labels (for font/color theming)
        private Label lblSecRecipient, lblSecEncryption, lblSecThreads;

        /// <summary>
        /// One indicator per parallel thread. BuildLedGrid replaces the whole array when the slider
        /// moves, and each uploading shard lights the slot given by its index modulo the thread
        /// count.
        /// </summary>
        private LedIndicator[] _leds;
        /// <summary>
        /// True only between DragEnter of a file drop and DragLeave or DragDrop. PaintDropTarget
        /// reads it to switch colours and wording.
        /// </summary>
        private bool _dropHover;
        /// <summary>
        /// Token source of the transfer currently shown in the window. The background task compares
        /// it by reference with its own source to learn whether a newer transfer has taken over.
        /// Only the owning task sets it back to null.
        /// </summary>
        private CancellationTokenSource _cts;
        private System.ComponentModel.IContainer components;

        // Current display-size scale and a helper that scales a pixel value by it.
        private float S => ThemeManager.FontScale;
        /// <summary>
        /// Example: with FontScale 1.5, Sc(46) = 69 and Sc(16) = 24. Math.Round uses banker's
        /// rounding, so Sc(5) at 1.5 gives 8 (7.5 rounds to even).
        /// </summary>
        private int Sc(int px) => (int)Math.Round(px * S);

        /// <summary>
        /// Empty until SelectFile accepts a path that exists. Send and the drop-zone painter still
        /// check File.Exists every time, because the file can vanish after it was chosen.
        /// </summary>
        private string _selectedFilePath = string.Empty;
        /// <summary>
        /// Cleared by txtRecipient.TextChanged. BtnSend_Click falls back to a directory lookup
        /// whenever this is empty or does not parse as ip:port.
        /// </summary>
        private string _peerEndpoint = ""; // optional buddy-picked "ip:port", bypasses the directory lookup
        /// <summary>
        /// -1 means "nothing reported yet", so the first progress value of a run always differs and
        /// gets drawn. StartTransferUI resets both fields, and SwitchToTransferUI resets the
        /// overall one.
        /// </summary>
        private int    _lastEncPct = -1;
        private int    _lastOverallPct = -1;

        // ── Constructor ────────────────────────────────────────────────
        public MainForm()
        {
            // Config must exist before the TransferClient and before BuildUI, which reads
            // ClientId, Theme and FontScale from it.
            _config = ClientConfig.Load();
            _transferClient = new TransferClient(_config);
            InitializeComponent();
            // The scale is set before BuildUI so ScaledWindowSize and every Sc call in the first
            // layout already use the saved display size.
            ThemeManager.SetFontScale(_config.FontScale);
            BuildUI();
            // Subscribed only after BuildUI because OnThemeChanged dereferences pnlTop and pnlMain
            // without null checks. The direct call that follows applies colours and fonts once
            // without waiting for a theme change. OnFormClosed removes this handler.
            ThemeManager.ThemeChanged += OnThemeChanged;
            OnThemeChanged(null, EventArgs.Empty);
            // Incoming-file prompts + the receiver are wired once sign-in gives us a
            // username — see OnShown().
        }

        // ── Build UI ───────────────────────────────────────────────────
        private void BuildUI()
        {
            this.Text            = "ZendaNor";
            // The window grows with the user's display-size choice, clamped to the work area.
            Size = ScaledWindowSize();
            // Unlike the window size, the minimum is fixed and not multiplied by the display
            // scale.
            this.MinimumSize     = new Size(620, 600);
            FormBorderStyle      = FormBorderStyle.Sizable;
            StartPosition        = FormStartPosition.CenterScreen;
            // Double buffering stops the custom-painted cards from flickering while the window is
            // being resized.
            this.DoubleBuffered  = true;

            // ── Top bar (handled by PositionTopBar so the identity cluster
            //    and gear button stay anchored on resize) ──
            pnlTop = new Panel { Height = 46 };
            // The 46-pixel height set above is only a starting value. DoLayout overwrites it with
            // the scaled height.
            this.Controls.Add(pnlTop);

            // Location is a placeholder. PositionTopBar re-centres the logo vertically and moves
            // the version and ID labels along after it.
            lblLogo = new Label
            {
                Text     = "ZendaNor",
                Location = new Point(16, 10),
                AutoSize = true
            };
            // The handler paints gradient text over the label's own text on every paint.
            // OnThemeChanged still sets its font and colour.
            lblLogo.Paint += PaintLogoLabel;
            pnlTop.Controls.Add(lblLogo);

            lblVer = new Label
            {
                Text      = "v1.4",
                Location  = new Point(138, 18),
                AutoSize  = true,
                Tag       = "dim"
            };
            pnlTop.Controls.Add(lblVer);

            // Substring(0, 8) needs a ClientId of at least eight characters, otherwise building
            // the UI throws.
            lblClientId = new Label
            {
                Text      = "ID: " + _config.ClientId.Substring(0, 8) + "…",
                Location  = new Point(180, 16),
                AutoSize  = true,
                Tag       = "dim",
                Cursor    = Cursors.Hand
            };
            // The label shows a shortened ID, but clicking copies the full value, and the tooltip
            // below shows the full value too.
            lblClientId.Click += (s, e) =>
            {
                Clipboard.SetText(_config.ClientId);
                SetStatus("Full Client ID copied to clipboard.");
            };
            var toolTip = new ToolTip();
            toolTip.SetToolTip(lblClientId, "Click to copy full ID:\n" + _config.ClientId);
            pnlTop.Controls.Add(lblClientId);

            // Settings (theme / display size / threads / quality) lives behind one
            // button — those controls don't fill the top bar.
            btnSettings = new ShardButton { Text = "⚙  Settings",  Style = ButtonStyle.Secondary, Size = new Size(105, 28) };
            // The scale is captured before the dialog opens, because the dialog writes the new
            // scale straight into the shared config.
            btnSettings.Click += (s, e) =>
            {
                float prevScale = _config.FontScale;
                var dlg = new SettingsForm(_config);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // On OK the client resets its server address, re-applies the theme and the
                    // scale, and then resizes and re-centres the window.
                    _transferClient.ResetServerAddress();
                    ThemeManager.ApplyTheme(_config.Theme);
                    ThemeManager.SetFontScale(_config.FontScale);
                    ApplyScaledWindowSize();
                    // A bigger display size doesn't just set a preference — the
                    // whole application actually renders larger. Don't leave the
                    // user squinting at a UI they can't read or click; ask them
                    // to confirm, and back out of the change if they don't.
                    if (_config.FontScale > prevScale + 0.01f)
                        ConfirmOrRevertSize(prevScale);
                }
            };
            pnlTop.Controls.Add(btnSettings);

            // Hidden state holders — not shown in the top bar, but the
            // theme/scale code still reads/writes them.
            cmbTheme = new ComboBox { Visible = false };
            // SelectedIndex below is the Theme enum cast to int, so this item order must match the
            // enum's order.
            cmbTheme.Items.AddRange(new object[] { "Dark", "Light", "System" });
            cmbTheme.SelectedIndex = (int)_config.Theme;
            this.Controls.Add(cmbTheme);

            // The range 7–20 is the display scale × 10, matching the conversion applied to
            // FontScale later in BuildUI.
            fontSlider = new TrackBar { Visible = false, Minimum = 7, Maximum = 20, Value = 10 };
            this.Controls.Add(fontSlider);

            // ── Main area ──────────────────────────────────────────────
            pnlMain = new Panel { Padding = new Padding(16, 12, 16, 12) };
            this.Controls.Add(pnlMain);

            // ── LEFT CARD: file drop zone ───────────────────────────────
            pnlLeft = new BufferedPanel
            {
                Location = new Point(16, 12),
            };
            pnlLeft.Paint += PaintCard;
            // Cards are BufferedPanels painted by PaintCard. Their Location and Size here are only
            // starting values, and DoLayout replaces them.
            pnlMain.Controls.Add(pnlLeft);

            // Drop zone
            var pnlDrop = new BufferedPanel
            {
                Location  = new Point(20, 24),
                AllowDrop = true,
                Cursor    = Cursors.Hand
            };
            // The drop zone has no Tag. DoLayout's search for "drop" therefore finds nothing and
            // falls back to the first Panel child of the left card, which is this one.
            pnlDrop.Paint += PaintDropTarget;
            // Only file drops get the Copy effect. Any other data keeps the default None effect,
            // so the drop is refused and DragDrop never fires.
            pnlDrop.DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                { e.Effect = DragDropEffects.Copy; _dropHover = true; pnlDrop.Invalidate(); }
            };
            pnlDrop.DragLeave += (s, e) => { _dropHover = false; pnlDrop.Invalidate(); };
            // When several files are dropped only the first is taken. SelectFile quietly ignores
            // folders and paths that do not exist.
            pnlDrop.DragDrop  += (s, e) =>
            {
                _dropHover = false;
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0) SelectFile(files[0]);
                pnlDrop.Invalidate();
            };
            pnlDrop.Click += (s, e) => BrowseFile();
            pnlLeft.Controls.Add(pnlDrop);

            // The position given here is temporary. DoLayout finds the label by its "section" tag
            // and stacks it below the drop zone.
            var lblFileSection = MakeSectionLabel("Selected File", 20, 0);
            pnlLeft.Controls.Add(lblFileSection);

            // The file name and size labels are not kept in fields. SelectFile, DoLayout and
            // StyleCardLabels find them by their Tag strings, so the tags must not change.
            var lblFileName = new Label
            {
                AutoSize  = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Tag       = "filename"
            };
            pnlLeft.Controls.Add(lblFileName);

            var lblFileSize = new Label
            {
                AutoSize = true,
                Tag      = "filesize"
            };
            pnlLeft.Controls.Add(lblFileSize);

            // ── YOUR PUBLIC IP ─────────────────────────────────────────
            // The address a recipient types in to reach THIS machine. Resolved
            // off-thread (DirectoryClient.PublicIp) and pinned to the bottom of
            // the card; readable from a few feet away.
            lblPubIpCap = new Label { Text = "YOUR PUBLIC IP", AutoSize = false, Tag = "pubipcap" };
            // These labels are tagged "pubipcap" and "pubip". DoLayout's tag walk skips them, and
            // the public-IP block positions them instead, pinned to the card's bottom edge.
            pnlLeft.Controls.Add(lblPubIpCap);
            lblPubIp = new Label { Text = "resolving...", AutoSize = false, Tag = "pubip" };
            pnlLeft.Controls.Add(lblPubIp);

            // ── RIGHT CARD: settings ───────────────────────────────────
            pnlRight = new BufferedPanel { Location = new Point(0, 12) };
            pnlRight.Paint += PaintCard;
            pnlMain.Controls.Add(pnlRight);

            // These running y values only place controls before the first layout. LayoutRightCard
            // recomputes every row from scratch.
            int ry = 24;  // running y position within right card

            // Buddy-picker shortcuts (both live in this top area so they're
            // ready before the user types a recipient).
            btnChooseBuddy = new ShardButton { Text = "Choose Buddy", Style = ButtonStyle.Secondary };
            btnChooseBuddy.Click += (s, e) => OpenBuddyPicker();
            // The buddy buttons get no bounds here. LayoutRightCard places them side by side at
            // the top of the card.
            pnlRight.Controls.Add(btnChooseBuddy);

            btnFindFriends = new ShardButton { Text = "Find Friends", Style = ButtonStyle.Secondary };
            btnFindFriends.Click += (s, e) => OpenFindFriends();
            pnlRight.Controls.Add(btnFindFriends);

            lblSecRecipient = MakeSectionLabel("Recipient", 20, ry);
            pnlRight.Controls.Add(lblSecRecipient);
            ry += 22;

            txtRecipient = new ShardTextBox
            {
                Location    = new Point(20, ry),
                Placeholder = "Choose a buddy above, or type a buddy's name"
            };
            // Typing by hand drops a buddy-picked address, so a name typed in is always resolved
            // through the directory. OpenBuddyPicker has to set the text before it stores the
            // endpoint.
            txtRecipient.TextChanged += (s, e) => _peerEndpoint = "";
            pnlRight.Controls.Add(txtRecipient);
            ry += 46;

            chkPassword = new CheckBox
            {
                Text     = "Add password protection",
                Location = new Point(20, ry),
                AutoSize = true
            };
            // Toggling the box shows or hides the password field and re-runs layout. The rows
            // below it move up or down by one field height.
            chkPassword.CheckedChanged += (s, e) =>
            {
                txtPassword.Visible = chkPassword.Checked;
                DoLayout();
            };
            pnlRight.Controls.Add(chkPassword);
            ry += 28;

            txtPassword = new ShardTextBox
            {
                Location        = new Point(20, ry),
                Placeholder     = "Transfer password",
                UsePasswordChar = true,
                Visible         = false
            };
            pnlRight.Controls.Add(txtPassword);
            ry += 46;

            lblSecEncryption = MakeSectionLabel("Encryption Level", 20, ry);
            pnlRight.Controls.Add(lblSecEncryption);
            ry += 22;

            // Items are EncryptionProfile objects. DisplayMember shows their DisplayName, and the
            // send handler reads Level and DisplayName back from SelectedItem.
            cmbEncryption = new ComboBox
            {
                Location      = new Point(20, ry),
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle     = FlatStyle.Flat,
                DisplayMember = "DisplayName",
                Tag           = "enc"
            };
            // List every level up front so the tiers are discoverable.
            foreach (var p in EncryptionProfile.All)
                cmbEncryption.Items.Add(p);
            // lblEncHint is created after this handler is attached, hence the null guard. The
            // SelectedIndex = 0 assignment further on runs once the hint exists, so the first
            // profile's SpeedHint appears straight away.
            cmbEncryption.SelectedIndexChanged += (s, e) =>
            {
                if (cmbEncryption.SelectedItem is EncryptionProfile profile &&
                    lblEncHint != null)
                    lblEncHint.Text = profile.SpeedHint;
            };
            pnlRight.Controls.Add(cmbEncryption);
            ry += 30;

            // The hint box is two lines tall at layout time. LayoutRightCard sizes it to twice the
            // font height.
            lblEncHint = new Label
            {
                Location  = new Point(20, ry),
                AutoSize  = false,
                Size      = new Size(240, 30),
                Tag       = "dim"
            };
            pnlRight.Controls.Add(lblEncHint);
            ry += 32;

            // Default to the first level in the list.
            cmbEncryption.SelectedIndex = 0;

            // Thread slider
            lblSecThreads = MakeSectionLabel("Parallel Threads", 20, ry);
            pnlRight.Controls.Add(lblSecThreads);

            // The slider runs from 1 to the logical processor count and starts at the maximum.
            // Example: on 8 cores, sends default to 8 parallel uploads and 8 LEDs.
            int cores = Environment.ProcessorCount;
            lblThreadVal = new Label
            {
                Location = new Point(170, ry),
                AutoSize = true,
                Tag      = "accent"
            };
            lblThreadVal.Text = cores.ToString();
            pnlRight.Controls.Add(lblThreadVal);
            ry += 22;

            // This fixed BackColor only lasts until OnThemeChanged replaces it with the palette's
            // Surface colour.
            threadSlider = new TrackBar
            {
                Location     = new Point(20, ry),
                Height       = 36,
                Minimum      = 1,
                Maximum      = cores,
                Value        = cores,
                TickFrequency = 1,
                BackColor = Color.FromArgb(18, 18, 20),
            };
            // Each change rebuilds the LED grid with one indicator per thread and relabels the
            // count shown on the right.
            threadSlider.ValueChanged += (s, e) =>
            {
                lblThreadVal.Text = threadSlider.Value.ToString();
                BuildLedGrid(threadSlider.Value);
            };
            pnlRight.Controls.Add(threadSlider);
            ry += 44;

            // LED grid
            pnlLeds = new BufferedPanel { Location = new Point(20, ry) };
            pnlLeds.Paint += PaintCard;
            pnlRight.Controls.Add(pnlLeds);

            // This must run after pnlLeds exists, because BuildLedGrid returns without doing
            // anything while the panel is null.
            BuildLedGrid(cores);

            // ── STATS ROW (ENCRYPTION + UPLOAD bars with their own labels) ──
            pnlStats = new BufferedPanel { Visible = false };
            pnlStats.Paint += PaintCard;
            // The stats card starts hidden. DoLayout reserves height for it only once it is
            // visible, which first happens in StartTransferUI or ShowStats.
            pnlMain.Controls.Add(pnlStats);

            lblStatLine = new Label
            {
                Location  = new Point(20, 12),
                AutoSize  = false,
                AutoEllipsis = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Tag       = "statline"
            };
            pnlStats.Controls.Add(lblStatLine);

            // The caption and bar positions in the stats card are placeholders. DoLayout stacks
            // them top to bottom with the same spacing it uses to size the card.
            lblEncCap = new Label
            {
                Text      = "ENCRYPTION",
                Location  = new Point(20, 40),
                AutoSize  = true,
                Tag       = "barcap"
            };
            pnlStats.Controls.Add(lblEncCap);

            pbCurrent = new ProgressBar
            {
                Location = new Point(20, 56),
                Height   = 8,
                Minimum  = 0,
                Maximum  = 100,
                Style    = ProgressBarStyle.Continuous
            };
            pnlStats.Controls.Add(pbCurrent);

            lblOverallCap = new Label
            {
                Text      = "PROGRESS",
                Location  = new Point(20, 74),
                AutoSize  = true,
                Tag       = "barcap"
            };
            pnlStats.Controls.Add(lblOverallCap);

            pbTransfer = new ProgressBar
            {
                Location = new Point(20, 90),
                Height   = 8,
                Minimum  = 0,
                Maximum  = 100,
                Style    = ProgressBarStyle.Continuous
            };
            pnlStats.Controls.Add(pbTransfer);

            lblStatus = new Label
            {
                Location  = new Point(20, 104),
                AutoSize  = false,
                AutoEllipsis = true,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Tag       = "dim"
            };
            pnlStats.Controls.Add(lblStatus);

            // ── Buttons ────────────────────────────────────────────────
            btnSend = new ShardButton { Text = "Send File", Style = ButtonStyle.Accent };
            btnSend.Click += BtnSend_Click;
            // Send, My Address and Cancel share the bottom row. DoLayout gives them equal widths.
            pnlMain.Controls.Add(btnSend);

            btnInbox = new ShardButton { Text = "My Address", Style = ButtonStyle.Secondary };
            // The "My Address" button only shows the receive status and address. It changes no
            // state.
            btnInbox.Click += (s, e) => ShowReceiveStatus();
            pnlMain.Controls.Add(btnInbox);

            btnCancel = new ShardButton { Text = "Cancel", Style = ButtonStyle.Secondary, Visible = false };
            btnCancel.Click += BtnCancel_Click;
            // Cancel is hidden until StartTransferUI shows it and EndTransferUI hides it again.
            pnlMain.Controls.Add(btnCancel);

            // ── Restore saved display size into the settings slider + apply theme
            if (_config.FontScale > 0f)
                fontSlider.Value = Math.Max(7, Math.Min(20, (int)Math.Round(_config.FontScale * 10f)));
            // Example: a saved FontScale of 1.25 gives Math.Round(12.5) = 12 on the hidden slider
            // (banker's rounding), clamped to 7–20. A scale of zero or less leaves the slider at
            // 10.
            ThemeManager.ApplyTheme(_config.Theme);
            cmbTheme.SelectedIndex = (int)_config.Theme;

            // ── Layout handler ──────────────────────────────────────────
            this.Resize += (s, e) => DoLayout();
            // Layout runs once here so the first frame is correct before any resize event.
            DoLayout();
            PositionTopBar();
        }

        // ── Layout ─────────────────────────────────────────────────────
        /// <summary>
        /// Sizes and positions every child control based on the current form
        /// size. Called from the Resize handler so the layout follows the
        /// window as the user drags the bottom-right corner.
        /// </summary>
        private void DoLayout()
        {
            // Assigning Size at the top of BuildUI raises OnResize, which calls DoLayout before
            // any panel exists. This guard makes that early call a no-op.
            if (pnlMain == null) return;

            // The top bar height scales with the display size, and the main panel takes everything
            // below it.
            int topH = Sc(46);
            if (pnlTop != null)
            {
                // pnlTop is a plain theme bar; the logo sits directly on it.
                pnlTop.Height = topH;
                pnlTop.Bounds = new Rectangle(0, 0, ClientSize.Width, topH);
            }
            pnlMain.Bounds = new Rectangle(0, topH, ClientSize.Width, ClientSize.Height - topH);

            int W = pnlMain.ClientSize.Width;
            int H = pnlMain.ClientSize.Height;
            // These four scaled spacings decide every outer coordinate. Padding, gaps and button
            // height are all measured in scaled pixels.
            int pad = Sc(16), gap = Sc(12), btnH = Sc(44);

            // Bottom stats card sits between the two main cards and the action row.
            int statCardH = 0, statLineH = 0, statStatusH = 0;
            // This height sum must mirror, row for row, the stacking done further down when the
            // stats card's children are placed. Example at scale 1 with font heights 19 and 15 and
            // 14-pixel captions: 12+25+8+14+2+8+12+14+2+8+12+19+14 = 150.
            if (pnlStats != null && pnlStats.Visible)
            {
                statLineH   = lblStatLine != null && lblStatLine.Font != null ? lblStatLine.Font.Height + Sc(6) : Sc(26);
                statStatusH = lblStatus   != null && lblStatus.Font   != null ? lblStatus.Font.Height + Sc(4)   : Sc(18);
                int encCapH = lblEncCap != null ? lblEncCap.Height : Sc(14);
                int overallCapH = lblOverallCap != null ? lblOverallCap.Height : Sc(14);
                statCardH = Sc(12) + statLineH + Sc(8)
                          + encCapH + Sc(2) + Sc(8) + Sc(12)
                          + overallCapH + Sc(2) + Sc(8) + Sc(12)
                          + statStatusH + Sc(14);
            }

            // Both cards share one height. Example with a client height of 580 at scale 1: 580 −
            // 32 − 44 − 24 = 480 without stats, and 480 − 150 − 12 = 318 with a 150-pixel stats
            // card.
            int cardH = H - pad * 2 - btnH - gap * 2 - statCardH - (statCardH > 0 ? gap : 0);
            // The left card takes 44% of the width minus one padding, and the right card gets the
            // rest. Example with W = 678: leftW = 298 − 16 = 282, rightW = 678 − 282 − 32 − 12 =
            // 352.
            int leftW = (int)(W * 0.44) - pad;
            int rightW = W - leftW - pad * 2 - gap;

            // Left card
            pnlLeft.Location = new Point(pad, pad);
            // The left card starts at the scaled padding in both directions.
            pnlLeft.Size = new Size(leftW, cardH);

            int innerPad = Sc(20);

            // Drop zone — find the "drop" panel within the card and size it.
            var pnlDrop = FindControl<Panel>(pnlLeft, "drop");
            // Fallback search: the drop zone is the only Panel among the left card's children.
            if (pnlDrop == null)
            {
                // The drop zone is the first Panel child in pnlLeft (cards also
                // contain Label children). Fall back to the first Panel found.
                foreach (Control c in pnlLeft.Controls)
                {
                    if (c is Panel panel) { pnlDrop = panel; break; }
                }
            }
            if (pnlDrop != null)
            {
                // The drop zone is at most 200 scaled pixels wide and is centred in the card.
                // Example: leftW 282 and inner padding 20 give width min(242, 200) = 200 and x =
                // 20 + 21 = 41.
                int dropW = Math.Min(leftW - innerPad * 2, Sc(200));
                int dropH = Sc(120);
                int dropX = innerPad + (leftW - innerPad * 2 - dropW) / 2;
                pnlDrop.Location = new Point(dropX, innerPad);
                pnlDrop.Size     = new Size(dropW, dropH);
            }

            // "Selected File" section header sits directly below the drop zone.
            // Walk pnlLeft's own labels: section header, filename, filesize.
            int labelY = pnlDrop != null ? (pnlDrop.Bottom + Sc(16)) : (int)(cardH * 0.6);
            // This walk relies on the order in which BuildUI added the labels (section header,
            // then file name, then size). Each matched label moves labelY down for the next one.
            foreach (Control c in pnlLeft.Controls)
            {
                if (c is not Label lbl) continue;
                if ((string)lbl.Tag == "section")
                {
                    lbl.Location = new Point(innerPad, labelY);
                    labelY += lbl.Height + Sc(4);
                }
                if ((string)lbl.Tag == "filename")
                {
                    lbl.Location = new Point(innerPad, labelY);
                    // The file name label is one line tall, its font height plus 4. AutoSize is
                    // off, so a long name is cut at the card's inner width.
                    lbl.Size = new Size(leftW - innerPad * 2, (lbl.Font?.Height ?? Sc(18)) + Sc(4));
                    labelY += lbl.Height + Sc(4);
                }
                if ((string)lbl.Tag == "filesize")
                {
                    lbl.Location = new Point(innerPad, labelY);
                }
            }

            // PUBLIC IP block is anchored to the BOTTOM of the left card so it
            // stays clear of the selected-file text regardless of filename
            // length. Great big, ALL-CAPS, high-contrast — it has to be readable
            // at arm's length; it's what a person tells someone to connect.
            if (lblPubIp != null)
            {
                // The block's height is the caption line plus the address line plus small gaps. It
                // is placed so that it ends one inner padding above the card's bottom.
                int pubCapH = lblPubIpCap != null && lblPubIpCap.Font != null
                            ? lblPubIpCap.Font.Height : Sc(12);
                int pubIpH  = lblPubIp.Font != null ? lblPubIp.Font.Height : Sc(40);
                int blockH  = pubCapH + Sc(4) + pubIpH + Sc(6);
                int pubY = pnlLeft.Height - innerPad - blockH;
                int minY = labelY + Sc(10);
                // When the card is too short, the block is pushed down to sit just below the file
                // labels instead of overlapping them, and it may then run past the card's bottom
                // edge.
                if (pubY < minY) pubY = minY;
                if (lblPubIpCap != null)
                {
                    lblPubIpCap.Location = new Point(innerPad, pubY);
                    lblPubIpCap.Size     = new Size(leftW - innerPad * 2, pubCapH + Sc(2));
                }
                lblPubIp.Location = new Point(innerPad, pubY + pubCapH + Sc(4));
                lblPubIp.Size     = new Size(leftW - innerPad * 2, pubIpH + Sc(6));
            }

            // Right card — layout its children here, before DoLayout returns, so
            // the first frame the user sees isn't stale.
            pnlRight.Location = new Point(leftW + pad + gap, pad);
            // The right card starts one gap after the left card, and its children are laid out at
            // once with the card's final size.
            pnlRight.Size = new Size(rightW, cardH);
            LayoutRightCard(rightW, cardH);

            // Stats card + its children
            if (pnlStats != null && pnlStats.Visible)
            {
                // The stats card spans the full width, directly below the two cards.
                int statsY = cardH + pad + gap;
                pnlStats.Location = new Point(pad, statsY);
                pnlStats.Size = new Size(W - pad * 2, statCardH);

                int contentW = pnlStats.Width - Sc(40);
                int curPad = Sc(20);
                int statsRowY = Sc(12);

                lblStatLine.Size = new Size(contentW, statLineH);
                lblStatLine.Location = new Point(curPad, statsRowY);
                statsRowY += statLineH + Sc(8);

                lblEncCap.Location = new Point(curPad, statsRowY);
                statsRowY += lblEncCap.Height + Sc(2);

                pbCurrent.Location = new Point(curPad, statsRowY);
                // Both bars are capped at 260 scaled pixels however wide the card is. Each bar
                // advances the cursor by its 8-pixel height plus a 12-pixel gap, matching the
                // earlier height sum.
                pbCurrent.Size = new Size(Math.Min(contentW, Sc(260)), Sc(8));
                statsRowY += Sc(8) + Sc(12);

                lblOverallCap.Location = new Point(curPad, statsRowY);
                statsRowY += lblOverallCap.Height + Sc(2);

                pbTransfer.Location = new Point(curPad, statsRowY);
                pbTransfer.Size = new Size(Math.Min(contentW, Sc(260)), Sc(8));
                statsRowY += Sc(8) + Sc(12);

                lblStatus.Size = new Size(contentW, statStatusH);
                lblStatus.Location = new Point(curPad, statsRowY);
            }

            // Buttons — anchored to the bottom.
            int btnY = H - btnH - pad;
            // Example with W = 678: two buttons are (678 − 32 − 12) / 2 = 317 wide, and three are
            // (678 − 32 − 24) / 3 = 207 wide. Integer division can leave a pixel or two unused at
            // the right.
            int btnCount = (btnCancel != null && btnCancel.Visible) ? 3 : 2;
            int btnW = (W - pad * 2 - gap * (btnCount - 1)) / btnCount;

            btnSend.Location  = new Point(pad,            btnY);
            btnSend.Size      = new Size(btnW, btnH);

            btnInbox.Location = new Point(pad + btnW + gap, btnY);
            btnInbox.Size     = new Size(btnW, btnH);

            if (btnCancel != null && btnCancel.Visible)
            {
                btnCancel.Location = new Point(pad + (btnW + gap) * 2, btnY);
                btnCancel.Size     = new Size(btnW, btnH);
            }
        }

        /// <summary>
        /// Lay out the right-hand settings card: buddy buttons, recipient/password
        /// fields, encryption dropdown + hint, threads slider + LED grid. Sizes
        /// row widths and the LED grid height from the card's current dims.
        /// </summary>
        private void LayoutRightCard(int rightW, int cardH)
        {
            // Each row advances the running y by its own height plus a gap, and a null control
            // takes no space. Example with rightW = 352: fieldW = 312 and halfW = 152, so Find
            // Friends is also 312 − 152 − 8 = 152 wide.
            int innerPad = Sc(20);
            int fieldW   = rightW - Sc(40);
            int rowGap   = Sc(12);
            int fieldH   = Sc(32);
            int labelGap = Sc(3);
            int ctlGap   = Sc(9);
            int halfW    = (fieldW - Sc(8)) / 2;
            int ry       = rowGap;

            if (btnChooseBuddy != null)
                btnChooseBuddy.Bounds = new Rectangle(innerPad, ry, halfW, Sc(34));
            if (btnFindFriends != null)
                btnFindFriends.Bounds = new Rectangle(innerPad + halfW + Sc(8), ry,
                                                      fieldW - halfW - Sc(8), Sc(34));
            // The buddy row's height is added only when at least one of its buttons exists.
            if (btnChooseBuddy != null || btnFindFriends != null)
                ry += Sc(34) + ctlGap;

            if (lblSecRecipient != null)
            {
                lblSecRecipient.Location = new Point(innerPad, ry);
                ry += lblSecRecipient.Height + labelGap;
            }
            if (txtRecipient != null)
            {
                txtRecipient.Bounds = new Rectangle(innerPad, ry, fieldW, fieldH);
                ry += fieldH + ctlGap;
            }

            if (chkPassword != null)
            {
                chkPassword.Location = new Point(innerPad, ry);
                ry += chkPassword.Height + Sc(8);
            }
            if (txtPassword != null)
            {
                // Visibility is decided here as well as in the checkbox handler. That way every
                // layout pass, including one after a theme change, agrees with the checkbox.
                if (chkPassword != null && chkPassword.Checked)
                {
                    txtPassword.Visible  = true;
                    txtPassword.Bounds   = new Rectangle(innerPad, ry, fieldW, fieldH);
                    ry += fieldH + ctlGap;
                }
                else
                {
                    txtPassword.Visible = false;
                }
            }

            if (lblSecEncryption != null)
            {
                lblSecEncryption.Location = new Point(innerPad, ry);
                ry += lblSecEncryption.Height + labelGap;
            }
            if (cmbEncryption != null)
            {
                cmbEncryption.Location = new Point(innerPad, ry);
                cmbEncryption.Width    = fieldW;
                // The combo's own height is used here, because a DropDownList combo sets its
                // height from its font.
                ry += cmbEncryption.Height + Sc(6);   // the gap below the row stays tight
            }
            if (lblEncHint != null)
            {
                // The hint area is exactly two font lines tall, so a profile's SpeedHint longer
                // than two lines is cut off.
                int hintH = lblEncHint.Font != null ? lblEncHint.Font.Height * 2 : Sc(30);
                lblEncHint.Bounds = new Rectangle(innerPad, ry, fieldW, hintH);
                ry += hintH + ctlGap;
            }

            if (lblSecThreads != null)
                lblSecThreads.Location = new Point(innerPad, ry);
            // The thread count is right-aligned by subtracting its auto-sized width from the
            // field's right edge. The section label stays left-aligned on the same row.
            if (lblThreadVal != null)
                lblThreadVal.Location = new Point(innerPad + fieldW - lblThreadVal.Width, ry);
            int threadHeaderH = Math.Max(
                lblSecThreads  != null ? lblSecThreads.Height  : 0,
                lblThreadVal   != null ? lblThreadVal.Height   : 0);
            ry += threadHeaderH + labelGap;

            if (threadSlider != null)
            {
                threadSlider.Bounds = new Rectangle(innerPad, ry, fieldW, Sc(30));
                ry += Sc(30) + ctlGap;
            }
            if (pnlLeds != null)
            {
                pnlLeds.Location = new Point(innerPad, ry);
                int ledSize = Sc(26);
                // Example at scale 1 with fieldW 312: cols = (312 − 16) / 26 = 11. Sixteen LEDs
                // need 2 rows, so wantH = 68. The panel fills the rest of the card but never drops
                // below 68.
                int cols    = Math.Max(1, (fieldW - Sc(16)) / ledSize);
                int ledCount = _leds != null ? _leds.Length : 0;
                int rows    = ledCount > 0 ? (int)Math.Ceiling((double)ledCount / cols) : 1;
                int wantH   = rows * ledSize + Sc(16);
                int ledH    = cardH - ry - Sc(16);
                pnlLeds.Size = new Size(fieldW, ledH < wantH ? wantH : ledH);
                // The positions are recomputed from pnlLeds.Width, so this call has to follow the
                // Size assignment just above.
                RebuildLedPositions();   // re-flow the already-created indicators into the new size
            }
        }

        /// <summary>
        /// Base size 710 × 640 times the display scale. Example: scale 1.5 asks for 1065 × 960,
        /// which becomes 1065 × 728 on a primary screen whose working area is 728 pixels tall.
        /// </summary>
        private Size ScaledWindowSize()
        {
            // Clamp to the display so a 200% window on a small laptop can't open
            // larger than the work area.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            int w = Math.Min((int)Math.Round(710f * S), wa.Width);
            int h = Math.Min((int)Math.Round(640f * S), wa.Height);
            return new Size(w, h);
        }

        /// <summary>
        /// The size clamp uses the primary screen, while the centring uses the working area of the
        /// screen that holds the window.
        /// </summary>
        private void ApplyScaledWindowSize()
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Size want    = ScaledWindowSize();
            this.Size    = want;
            this.Location = new Point(
                wa.X + (wa.Width - want.Width) / 2,
                wa.Y + (wa.Height - want.Height) / 2);
            // Layout and the top bar are re-pinned straight away, so the resized window is never
            // drawn with the old geometry.
            DoLayout();
            PositionTopBar();
        }

        /// <summary>
        /// Shows "Keep this size?" after the user enlarges ZendaNor. If they
        /// don't confirm within 15 seconds (or pick Revert), restores the prior
        /// scale — so a user who can't see or use the UI at the new size isn't
        /// stuck with it.
        /// </summary>
        private void ConfirmOrRevertSize(float prevScale)
        {
            // Any result other than OK reverts, including the dialog closing with no answer. The
            // confirm form is disposed when this block ends.
            using (DisplaySizeConfirmForm confirm = new DisplaySizeConfirmForm(15))
            {
                if (confirm.ShowDialog(this) != DialogResult.OK)
                {
                    _config.FontScale = prevScale;
                    // A failed save is ignored. The scale is still reverted in memory and on
                    // screen for this session.
                    try { _config.Save(); } catch { }
                    ThemeManager.SetFontScale(prevScale);
                    ApplyScaledWindowSize();
                }
            }
        }

        /// <summary>
        /// Pins the identity cluster (logo + version + client-ID copy) and the
        /// Settings gear to the top bar so they don't drift when the form is
        /// resized. Called once at construction and again on resize.
        /// </summary>
        private void PositionTopBar()
        {
            // pad works as a moving x cursor: it starts at the left margin and advances past each
            // label placed.
            if (pnlTop == null) return;
            int pad = Sc(16);

            // Logo + version + clientId read as one unit on the left.
            if (lblLogo != null)
            {
                // Every element is centred vertically in the top bar's current height, which
                // DoLayout has already scaled.
                lblLogo.Location = new Point(pad, (pnlTop.Height - lblLogo.Height) / 2);
                pad = lblLogo.Right + Sc(10);
            }
            if (lblVer != null)
            {
                // Sit a couple px below the logo's baseline so the two read as a wordmark, not a sentence.
                lblVer.Location = new Point(pad, (pnlTop.Height - lblVer.Height) / 2 + Sc(2));
                pad = lblVer.Right + Sc(12);
            }
            if (lblClientId != null)
                lblClientId.Location = new Point(pad, (pnlTop.Height - lblClientId.Height) / 2);

            if (btnSettings != null)
            {
                btnSettings.Size = new Size(Sc(105), Sc(28));
                int btnY = (pnlTop.Height - btnSettings.Height) / 2;
                // The Settings button is right-aligned with a 14-pixel scaled margin, so it
                // follows the right edge when the window is resized.
                btnSettings.Location = new Point(pnlTop.ClientSize.Width - btnSettings.Width - Sc(14), btnY);
            }
        }

        // ── Paint handlers ─────────────────────────────────────────────
        private void PaintLogoLabel(object sender, PaintEventArgs e)
        {
            // The gradient runs top to bottom, light gold to dark gold, across the label's height.
            // The font is created for each paint and disposed afterwards.
            var lbl = (Label)sender;
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            using var brush = new LinearGradientBrush(
                new Point(0, 0), new Point(0, lbl.Height),
                Color.FromArgb(255, 230, 140), Color.FromArgb(185, 115, 10));
            using var font = ThemeManager.GetFont(17f, true);
            var fmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            g.DrawString(lbl.Text, font, brush, new RectangleF(0, 0, lbl.Width, lbl.Height), fmt);
        }

        /// <summary>
        /// The rectangle is one pixel smaller than the control so the 1-pixel border stays inside
        /// the bounds. The 10-pixel corner radius is not scaled.
        /// </summary>
        private void PaintCard(object sender, PaintEventArgs e)
        {
            var p = ThemeManager.Colors;
            var ctrl = (Control)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var rect = new Rectangle(0, 0, ctrl.Width - 1, ctrl.Height - 1);
            using var path = RoundedRect(rect, 10);

            using var fill = new SolidBrush(p.Surface);
            g.FillPath(fill, path);

            using var border = new Pen(p.Border, 1f);
            g.DrawPath(border, path);

            // Subtle top-edge highlight so cards read as floating slightly
            // above the background.
            using var highlight = new Pen(Color.FromArgb(30, 255, 255, 255), 1f);
            // The highlight is inset 12 pixels at each end so it stays clear of the 10-pixel
            // rounded corners.
            g.DrawLine(highlight, 12, 1, ctrl.Width - 13, 1);
        }

        /// <summary>
        /// Everything inside the tile is drawn in fixed pixel geometry, while the tile itself has a
        /// scaled size. Which view is drawn (empty target or selected file) is decided on every
        /// paint from File.Exists.
        /// </summary>
        private void PaintDropTarget(object sender, PaintEventArgs e)
        {
            var p = ThemeManager.Colors;
            var ctrl = (Control)sender;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Inset by 1 and shrunk by 3 so the 1.5-pixel hover pen is not clipped at the edges.
            var rect = new Rectangle(1, 1, ctrl.Width - 3, ctrl.Height - 3);
            // Hovering fills with the accent colour at alpha 45; otherwise the fill is the deep
            // background.
            Color fill = _dropHover ? Color.FromArgb(45, p.Accent.R, p.Accent.G, p.Accent.B) : p.BackgroundDeep;
            using (var path = RoundedRect(rect, 8))
            {
                using var fb = new SolidBrush(fill);
                g.FillPath(fb, path);
                using var pen = new Pen(_dropHover ? p.Accent : p.Border, _dropHover ? 1.5f : 1f)
                { DashStyle = DashStyle.Dash };
                g.DrawPath(pen, path);
            }

            // Center of the target, nudged up to leave room for the text below.
            int cx = ctrl.Width / 2, cy = ctrl.Height / 2 - 14;
            // Example at scale 1 with a 120-pixel tile: cy = 46, so the 44-pixel outer ring spans
            // y 2 to 90 and the two text lines fit underneath.
            if (!File.Exists(_selectedFilePath))
            {
                // Radar-style drop target: three concentric rings + a center dot, instead of a folder icon.
                int[] radii = { 44, 30, 16 };
                // Drag hover raises every alpha: rings 55→120, dot 120→200 and ticks 35→80.
                foreach (int r in radii)
                {
                    using var ring = new Pen(Color.FromArgb(_dropHover ? 120 : 55, p.Accent), 1.5f);
                    g.DrawEllipse(ring, cx - r, cy - r, r * 2, r * 2);
                }
                using (var dot = new SolidBrush(Color.FromArgb(_dropHover ? 200 : 120, p.Accent)))
                    g.FillEllipse(dot, cx - 5, cy - 5, 10, 10);
                // Crosshair ticks for a radar feel.
                using var tick = new Pen(Color.FromArgb(_dropHover ? 80 : 35, p.Accent), 1f);
                // The ±50 crosshair reaches six pixels past the outer ring on each side.
                g.DrawLine(tick, cx - 50, cy, cx + 50, cy);
                g.DrawLine(tick, cx, cy - 50, cx, cy + 50);

                using (var textFont = ThemeManager.GetFont(9.5f, false))
                using (var subFont = ThemeManager.GetFont(8f, false))
                using (var dimText = new SolidBrush(Color.FromArgb(_dropHover ? 200 : 100, p.TextSecondary)))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center };
                    float subH = subFont.Height + 2f;
                    float txtH = textFont.Height + 2f;
                    // Both lines are positioned from the tile's bottom edge upwards: the sub-line
                    // first, with the main line stacked above it.
                    g.DrawString(_dropHover ? "Release to select" : "Drop file here",
                        textFont, dimText, new RectangleF(0, ctrl.Height - subH - txtH - 6f, ctrl.Width, txtH), fmt);
                    g.DrawString("or click to browse", subFont, dimText,
                        new RectangleF(0, ctrl.Height - subH - 4f, ctrl.Width, subH), fmt);
                }
            }
            else
            {
                // Segoe UI Symbol (shipped with Windows) renders the ✓ glyph reliably.
                string fileName = Path.GetFileName(_selectedFilePath);
                // The file size is read from disk on every repaint, so the tile shows the current
                // length.
                long   size     = new FileInfo(_selectedFilePath).Length;

                // Layout: filename (bold, primary), size (smaller, secondary),
                // then a large "✓" checkmark occupying the middle of the tile.
                float textY = 16f;
                // textY moves down past the name and then the size, and the checkmark area starts
                // where the text ends.
                using (var nameFont = ThemeManager.GetFont(11f, true))
                using (var nameBrush = new SolidBrush(p.TextPrimary))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter };
                    g.DrawString(fileName, nameFont, nameBrush,
                        new RectangleF(14f, textY, ctrl.Width - 28f, nameFont.Height + 2), fmt);
                    textY += nameFont.Height + 4;
                }
                using (var sizeFont = ThemeManager.GetFont(9f, false))
                using (var sizeBrush = new SolidBrush(p.TextSecondary))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
                    g.DrawString(FormatBytes(size), sizeFont, sizeBrush,
                        new RectangleF(14f, textY, ctrl.Width - 28f, sizeFont.Height + 2), fmt);
                    textY += sizeFont.Height + 4;
                }

                // Checkmark glyph: draw it large and centered below the text.
                float checkmarkY    = textY + 6f;
                // Reserve room at the bottom for the "click to change" hint.
                float textBlockH;
                // Only the hint font's height is needed here, to reserve space at the bottom for
                // the hint.
                using (var hintFont = ThemeManager.GetFont(7.5f, false))
                    textBlockH = hintFont.Height + 12f;
                // The checkmark area is at least 40 pixels tall even when the text and hint leave
                // less room.
                float checkH   = Math.Max(40f, ctrl.Height - checkmarkY - textBlockH);

                // This font does not come from ThemeManager, so it is scaled by hand to match the
                // display size.
                using (var checkFont = new Font("Segoe UI Symbol", 30f * ThemeManager.FontScale))
                using (var checkBrush = new SolidBrush(p.Accent))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("✓", checkFont, checkBrush,
                        new RectangleF(0, checkmarkY, ctrl.Width, checkH), fmt);
                }

                // Secondary "click to change" hint anchored at the bottom so
                // it doesn't fight the checkmark for vertical real estate.
                using (var subFont = ThemeManager.GetFont(7.5f, false))
                using (var subBrush = new SolidBrush(Color.FromArgb(120, p.TextSecondary)))
                {
                    var fmt = new StringFormat { Alignment = StringAlignment.Center };
                    float subH = subFont.Height + 2f;
                    g.DrawString("click to change", subFont, subBrush,
                        new RectangleF(0, ctrl.Height - subH - 6f, ctrl.Width, subH), fmt);
                }
            }
        }

        // ── LED grid ───────────────────────────────────────────────────
        private void BuildLedGrid(int count)
        {
            // LEDs are disposed before Controls.Clear, because clearing detaches child controls
            // without disposing them.
            if (pnlLeds == null) return;
            if (_leds != null) foreach (var old in _leds) old.Dispose();
            pnlLeds.Controls.Clear();
            _leds = new LedIndicator[count];
            var p = ThemeManager.Colors;
            for (int i = 0; i < count; i++)
            {
                // The fixed 20-pixel size is only a starting value. RebuildLedPositions sets the
                // scaled size.
                var led = new LedIndicator
                {
                    Size      = new Size(20, 20),
                    BackColor = p.Surface
                };
                pnlLeds.Controls.Add(led);
                _leds[i] = led;
            }
            RebuildLedPositions();
        }

        /// <summary>
        /// Each LED occupies a 26-pixel cell with a 20-pixel body, inside an 8-pixel margin.
        /// Example at scale 1 with 11 columns: index 13 sits in column 2, row 1, at (60, 34).
        /// </summary>
        private void RebuildLedPositions()
        {
            if (_leds == null || pnlLeds == null) return;
            int ledSize = Sc(26);
            int ledInner = Sc(20);
            int colsCount = Math.Max(1, (pnlLeds.Width - Sc(16)) / ledSize);
            for (int i = 0; i < _leds.Length; i++)
            {
                if (_leds[i] == null) continue;
                _leds[i].Size = new Size(ledInner, ledInner);
                _leds[i].Location = new Point((i % colsCount) * ledSize + Sc(8), (i / colsCount) * ledSize + Sc(8));
            }
        }

        /// <summary>
        /// Out-of-range slots are ignored. Called from upload worker threads, it blocks each worker
        /// until the UI thread has updated the LED.
        /// </summary>
        private void SetLed(int index, bool active)
        {
            if (index < 0 || _leds == null || index >= _leds.Length) return;
            if (pnlLeds.InvokeRequired)
            { pnlLeds.Invoke(new Action(() => SetLed(index, active))); return; }
            _leds[index].IsOn = active;
        }

        // ── Progress ───────────────────────────────────────────────────
        private void SetCurrentProgress(int value)
        {
            // The progress setters clamp to 0–100 because ProgressBar.Value throws outside its
            // range. When called from a background thread, they Invoke synchronously, so the
            // caller waits for the UI update.
            if (pbCurrent == null) return;
            if (pbCurrent.InvokeRequired)
            { pbCurrent.Invoke(new Action(() => SetCurrentProgress(value))); return; }
            pbCurrent.Value = Math.Max(0, Math.Min(100, value));
        }

        private void SetOverallProgress(int value)
        {
            if (pbTransfer == null) return;
            if (pbTransfer.InvokeRequired)
            { pbTransfer.Invoke(new Action(() => SetOverallProgress(value))); return; }
            pbTransfer.Value = Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Same marshalling pattern as the progress setters: safe to call from the transfer task or
        /// receiver callbacks.
        /// </summary>
        private void SetStatLine(string msg)
        {
            if (lblStatLine == null) return;
            if (lblStatLine.InvokeRequired)
            { lblStatLine.Invoke(new Action(() => SetStatLine(msg))); return; }
            lblStatLine.Text = msg;
        }

        private void SetStatus(string msg)
        {
            if (lblStatus == null) return;
            if (lblStatus.InvokeRequired)
            { lblStatus.Invoke(new Action(() => SetStatus(msg))); return; }
            lblStatus.Text = msg;
        }

        /// <summary>
        /// Marshals the whole update onto the UI thread. The first time the stats card appears,
        /// layout runs again so the cards shrink to make room; later calls only repaint.
        /// </summary>
        private void ShowStats(string statLine, string status)
        {
            if (InvokeRequired) { Invoke(new Action(() => ShowStats(statLine, status))); return; }
            lblStatLine.Text = statLine;
            SetStatus(status);
            if (!pnlStats.Visible)
            {
                pnlStats.Visible = true;
                DoLayout();   // stats card is now part of the layout
            }
            pnlStats.Invalidate();
        }

        // ── File helpers ───────────────────────────────────────────────
        /// <summary>
        /// The free tier ran out of room to carry this file. Tell the user
        /// plainly in a popup rather than only in the small status line.
        /// </summary>
        private void ShowQuotaPopup(long fileSize, long remaining)
        {
            // Shown with BeginInvoke from a worker thread, so the transfer task can return and
            // clean up without waiting for the user to close the popup.
            Action show = () => MessageBox.Show(this,
                "Free tier limit reached.\n\n" +
                "This file is " + FormatBytes(fileSize) + ", but your free tier has only " +
                FormatBytes(remaining) + " left this month.\n\n" +
                "The free tier allows 1 GB per month and resets at the start of each monthly cycle. " +
                "Send a smaller file, or move to a subscription to send more.",
                "Free tier limit - ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (InvokeRequired) BeginInvoke(show); else show();
        }

        /// <summary>Remaining transfer room from the directory's usage balance.
        /// "" when there isn't a directory session or quota answer.</summary>
        private string RemainingText()
        {
            // Performs a synchronous directory request, so it blocks whichever thread calls it.
            // Any failure gives an empty string so it can be appended to a status line as is.
            try
            {
                var dir = DirectoryClient.Active;
                if (dir == null) return string.Empty;
                string dirErr;
                QuotaInfo quota = dir.GetQuota(out dirErr);
                if (quota == null) return string.Empty;
                // A limit above 2^50 bytes is displayed as unlimited rather than as a remaining
                // amount.
                if (quota.Limit > 1125899906842624L)   // > 1 PB: plan cap that effectively means "unlimited"
                    return "Subscription - unlimited transfers.";
                return FormatBytes(quota.Remaining) + " left this month.";
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Only an existing file is accepted; folders and missing paths leave the previous
        /// selection untouched.
        /// </summary>
        private void SelectFile(string path)
        {
            // A dropped folder, or a path that is gone, is not a file to send.
            if (!File.Exists(path)) return;
            _selectedFilePath = path;

            // Update labels
            foreach (Control c in pnlLeft.Controls)
            {
                // Two separate pattern checks, one per tag. Each label matches at most one of
                // them.
                if (c is Label lbl && (string)lbl.Tag == "filename")
                    lbl.Text = Path.GetFileName(path);
                if (c is Label lbl2 && (string)lbl2.Tag == "filesize")
                    lbl2.Text = FormatBytes(new FileInfo(path).Length);
            }

            // Invalidate drop zone
            foreach (Control c in pnlLeft.Controls)
            {
                // The first Panel child of the left card is the drop zone. It repaints to show the
                // file name, size and checkmark.
                if (c is Panel panel) { panel.Invalidate(); break; }
            }
        }

        private void BrowseFile()
        {
            using var dlg = new OpenFileDialog { Title = "Select file to send" };
            // The dialog is shown without an owner, so it is not tied to this window.
            if (dlg.ShowDialog() == DialogResult.OK)
                SelectFile(dlg.FileName);
        }

        /// <summary>
        /// Accepts "192.168.1.5" (port assumed 9500) or "192.168.1.5:9600". Output
        /// port falls back to the default if there's nothing usable after the colon.
        /// </summary>
        private static bool TryParsePeer(string text, out string ip, out int port)
        {
            ip = null; port = 9500;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            int colon = text.LastIndexOf(':');
            if (colon > 0)
            {
                if (!int.TryParse(text.Substring(colon + 1).Trim(), out port) || port <= 0 || port > 65535)
                    return false;
                ip = text.Substring(0, colon).Trim();
            }
            else ip = text;
            return !string.IsNullOrWhiteSpace(ip);
        }

        // ── Transfer ───────────────────────────────────────────────────
        private void BtnSend_Click(object sender, EventArgs e)
        {
            // Only a missing file is fatal here.
            if (string.IsNullOrWhiteSpace(_selectedFilePath) || !File.Exists(_selectedFilePath))
            {
                // Checks run in this order: file, recipient, address resolution, password. Each
                // failure shows a warning and returns before any UI is locked.
                MessageBox.Show("Please select a file first.", "ZendaNor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(txtRecipient.Text))
            {
                MessageBox.Show("Who are you sending this to?  Use Choose Buddy above, or type a recipient name.",
                    "No recipient - ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A buddy-picked address is used as-is; otherwise the recipient is
            // looked up in the directory.
            string peerIp;
            int    peerPort;
            // A buddy-picked endpoint that parses skips the directory. Otherwise the name in the
            // recipient box is looked up, synchronously on the UI thread.
            if (string.IsNullOrWhiteSpace(_peerEndpoint) || !TryParsePeer(_peerEndpoint, out peerIp, out peerPort))
            {
                var dirLookup = DirectoryClient.Active;
                if (dirLookup == null || !dirLookup.IsLoggedIn)
                {
                    MessageBox.Show("Sign in first, then use Choose Buddy to pick who you're sending to.",
                        "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string lookupError;
                LookupInfo lookedUp = dirLookup.Lookup(txtRecipient.Text.Trim(), out lookupError);
                // Three outcomes stop the send: a failed lookup, a name that is not found, and a
                // buddy who is offline or has no IP. Only an online entry that has an IP supplies
                // the address and port.
                if (lookedUp == null || !lookedUp.Found)
                {
                    MessageBox.Show("\"" + txtRecipient.Text.Trim() + "\" isn't in your buddy list. " +
                                     "Use Choose Buddy or Find Friends to add them.",
                        "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!lookedUp.Online || string.IsNullOrEmpty(lookedUp.Ip))
                {
                    MessageBox.Show(txtRecipient.Text.Trim() + " isn't online right now — they need to be signed in " +
                                     "to receive a file.",
                        "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                peerIp   = lookedUp.Ip;
                peerPort = lookedUp.Port;
            }

            // Password protection only engages when the checkbox is ticked; otherwise
            // the no-password sentinel is used and pwProtected stays false.
            string pw = chkPassword.Checked ? txtPassword.Text : NoPasswordSentinel;
            // An empty password with the box ticked is refused. The sentinel is never used for a
            // ticked box, so a protected transfer always carries the user's own password.
            bool pwProtected = chkPassword.Checked;
            if (chkPassword.Checked && string.IsNullOrWhiteSpace(pw))
            {
                MessageBox.Show("Password checkbox is on but field is empty.",
                                "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Lock all controls while sending
            btnSend.Enabled = btnInbox.Enabled = false;

            // Every control value the worker needs is copied into locals here on the UI thread, so
            // the background task never reads a control. It even keeps the file size measured at
            // this moment.
            string   filePath  = _selectedFilePath;
            string   recipient = txtRecipient.Text.Trim();
            // When no profile is selected, the level falls back to Basic and its name to the
            // enum's name.
            EncryptionLevel userLevel = (cmbEncryption.SelectedItem as EncryptionProfile)?.Level ?? EncryptionLevel.Basic;
            string          levelName = (cmbEncryption.SelectedItem as EncryptionProfile)?.DisplayName ?? userLevel.ToString();
            int      threads   = threadSlider.Value;

            long fileSize = new FileInfo(filePath).Length;
            DateTime start = DateTime.UtcNow;

            // Remember the last recipient and peer address.
            _config.LastRecipientId = recipient;
            // The last recipient and address are saved before the send starts. A failed save is
            // ignored and does not stop the transfer.
            _config.LastPeerAddress = peerIp + ":" + peerPort;
            try { _config.Save(); } catch { }

            // Each send gets its own token source. The task keeps cts and ct as locals and later
            // compares them with _cts to learn whether it still owns the window.
            var cts = new CancellationTokenSource();
            _cts = cts;
            var ct = cts.Token;

            // The UI is locked and the stats card shown before the task starts, so a second click
            // cannot begin a parallel send.
            StartTransferUI();

            // Fire-and-forget: every exception is caught inside the task, and the finally block is
            // the single place where cleanup happens.
            _ = Task.Run(() =>
            {
                // A fresh temporary folder per send. Shards are written there by PrepareTransfer,
                // read back for upload, and the whole tree is deleted in finally.
                string workDir = Path.Combine(Path.GetTempPath(), "ZendaNor_" + Guid.NewGuid());
                try
                {
                    // Free-tier size gate: refuse before anything is contacted when
                    // the file is larger than what's left this month.
                    var dir = DirectoryClient.Active;
                    // The gate is skipped when there is no directory session or no quota answer.
                    // Example: 300 MB left and a 400 MB file stops here, and the early return
                    // still runs finally, which unlocks the window.
                    if (dir != null)
                    {
                        string dirErr;
                        QuotaInfo quota = dir.GetQuota(out dirErr);
                        if (quota != null && quota.Remaining < fileSize)
                        {
                            ShowStats(string.Empty,
                                "Free tier limit reached - this file (" + FormatBytes(fileSize) +
                                ") exceeds the " + FormatBytes(quota.Remaining) +
                                " left on your free tier this month.");
                            ShowQuotaPopup(fileSize, quota.Remaining);
                            return;
                        }
                    }

                    // The endpoint is set before the handshake, because RequestTransfer and the
                    // later uploads all go to this peer.
                    _transferClient.SetPeerEndpoint(peerIp, peerPort);

                    // ── Handshake FIRST ─────────────────────────────────
                    // Ask the recipient before doing any heavy prep. If the recipient
                    // isn't online, this fails in <1s instead of after a full encrypt.
                    SetStatLine("Waiting for the recipient to accept…");
                    // The sender shows as the signed-in username when there is one, and otherwise
                    // as the Windows account name.
                    string senderName = dir != null && !string.IsNullOrEmpty(dir.Username)
                        ? dir.Username
                        : Environment.UserName;
                    bool accepted;
                    try
                    {
                        // Blocks until the recipient answers or the connection fails. Any
                        // exception here is reported as the recipient being unreachable, not as a
                        // general error.
                        accepted = _transferClient.RequestTransfer(
                            senderName,
                            Path.GetFileName(filePath),
                            fileSize,
                            pwProtected);
                    }
                    catch (Exception ex)
                    {
                        // Connect timeout / peer unreachable / etc — the recipient isn't reachable.
                        string who = string.IsNullOrWhiteSpace(recipient) ? "That person" : recipient;
                        // The status line and a popup both explain the failure. The popup is
                        // queued with BeginInvoke so this task can go on to finally.
                        ShowStats(string.Empty, who + " is online, but their computer isn't accepting the connection — usually "
                            + "a router or firewall on THEIR end is blocking it. The person receiving needs to "
                            + "open (port-forward) TCP port 9500.  Guide: help.example/portforward.html");
                        try
                        {
                            BeginInvoke((Action)(() => MessageBox.Show(this,
                                who + " is signed in, but ZendaNor can't reach their computer to deliver the file.\n\n" +
                                "This is almost always a router or firewall on the RECEIVING side blocking the " +
                                "connection — not a problem on your end.\n\n" +
                                "Fix:  the person receiving opens (port-forwards) TCP port 9500 to their PC.\n" +
                                "Step-by-step guide:   help.example/portforward.html\n\n" +
                                "Technical detail:  " + ex.Message,
                                "Can't reach the recipient - ZendaNor",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning)));
                        }
                        catch { /* form may be gone */ }
                        return;
                    }
                    // A decline ends the send before any encryption or sharding work.
                    if (!accepted)
                    {
                        ShowStats(string.Empty, "The recipient declined the transfer.");
                        return;
                    }

                    // ── Prep (encrypt + hash + shard) FIRST, then upload ─
                    ShardEngine engine = new ShardEngine();
                    // Encryption, hashing and sharding write into workDir. Progress callbacks run
                    // UpdatePrepProgress, and the token lets Cancel stop preparation early.
                    ShardManifest manifest = engine.PrepareTransfer(
                        filePath, workDir, pw, userLevel,
                        _config.ClientId, recipient,
                        pp => UpdatePrepProgress(pp, levelName),
                        ct,
                        threads);

                    // completed is shared by all upload workers, so it is only changed through
                    // Interlocked.
                    int total = manifest.TotalShards;
                    int completed = 0;

                    // The UI switches synchronously, before the manifest goes out and before any
                    // shard upload can report progress.
                    SwitchToTransferUI(total, threads);
                    _transferClient.UploadManifest(manifest);

                    // At most `threads` shards upload at once. When the token is cancelled,
                    // Parallel.ForEach stops starting new shards and throws
                    // OperationCanceledException, which the cancel handler below catches.
                    Parallel.ForEach(manifest.Shards,
                        new ParallelOptions { MaxDegreeOfParallelism = threads, CancellationToken = ct },
                        shard =>
                        {
                            // Example: with 4 threads, shard 9 lights slot 1. The slot comes from
                            // the shard index, not from the worker, so two shards that share a
                            // remainder light the same LED.
                            int slot = shard.Index % threads;
                            SetLed(slot, true);

                            string shardPath = Path.Combine(workDir, shard.StoredFileName);
                            _transferClient.UploadShard(shardPath, shard.StoredFileName);

                            SetLed(slot, false);

                            // Example: done = 3 of 8 gives 37.5, which the int cast truncates to
                            // 37. The final SetOverallProgress(100) afterwards guarantees a full
                            // bar.
                            int done = Interlocked.Increment(ref completed);
                            SetOverallProgress((int)((float)done / total * 100));
                        });

                    // The account's usage is recorded only after every shard has uploaded, with
                    // the size of the original file.
                    SetOverallProgress(100);

                    // Record what was just sent against this account's usage.
                    DirectoryClient.Active?.RecordBytes(fileSize);

                    // Speed and compression figures for the summary line.
                    double elapsed = (DateTime.UtcNow - start).TotalSeconds;
                    // MB/s uses binary megabytes over the whole elapsed time, handshake included.
                    // Example: 50 MiB in 4 s gives 12.5 MB/s.
                    double mbPerSec = elapsed > 0 ? (fileSize / 1_048_576.0) / elapsed : 0;
                    // The compression share is the number of compressed shards out of the total.
                    // Example: 3 of 12 gives 25%.
                    double compressedPct = total > 0 ? manifest.CompressedShards * 100.0 / total : 0;

                    ShowStats(
                        string.Format("✓   {0}   ·   {1:F2}s   ·   {2:F1} MB/s   ·   {3} shards   ·   {4:F0}% compressed",
                            FormatBytes(fileSize), elapsed, mbPerSec, total, compressedPct),
                        "Transfer complete.   " + RemainingText());
                }
                catch (OperationCanceledException)
                {
                    // Only this transfer owns _cts — a stale cancel from an earlier
                    // transfer must not wipe out a newer transfer's status area.
                    if (_cts == cts)
                    {
                        // Reset the progress bars back to empty so the window reads
                        // as a clean "cancelled", not a half-full success.
                        SetCurrentProgress(0);
                        // The reset and the "Cancelled." message only happen while this transfer
                        // still owns _cts, so an old run cannot wipe a newer run's display.
                        SetOverallProgress(0);
                        ShowStats(string.Empty, "Cancelled.");
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, including an AggregateException out of the parallel
                    // upload, shows its message only if this transfer still owns the window.
                    if (_cts == cts)
                        ShowStats(string.Empty, "Error: " + ex.Message);
                }
                finally
                {
                    // The temporary folder is removed even after a decline, a quota stop or an
                    // error.
                    try { if (Directory.Exists(workDir)) Directory.Delete(workDir, true); } catch { /* temp cleanup is best-effort */ }

                    // Clear _cts only if this transfer still owns it (no newer
                    // transfer has replaced it).
                    bool stillOwnsCts = (_cts == cts);
                    // Ownership is tested once and kept in a local. _cts is cleared only by its
                    // owner, so a newer transfer's source survives.
                    if (stillOwnsCts) _cts = null;

                    // Dispose this transfer's own CancellationTokenSource.
                    try { cts.Dispose(); } catch { /* already disposed */ }

                    // A cancelled transfer's UI was already reset by BtnCancel_Click;
                    // only a still-current, non-cancelled transfer unlocks the window here.
                    if (stillOwnsCts && !ct.IsCancellationRequested)
                        EndTransferUI();
                }
            });
        }

        /// <summary>
        /// Runs on whatever thread PrepareTransfer reports from. The two throttle fields skip
        /// repeated percentages. Example: many Encrypting reports at 42% cause only one label and
        /// bar update.
        /// </summary>
        private void UpdatePrepProgress(PrepareProgress pp, string levelName)
        {
            switch (pp.Phase)
            {
                case PreparePhase.Hashing:
                    // The hashing phase only changes the text; no percentage is shown for it.
                    SetStatLine("Fingerprinting file (SHA-256)…");
                    break;

                case PreparePhase.Encrypting:
                    if (pp.Percent != _lastEncPct)
                    {
                        _lastEncPct = pp.Percent;
                        SetStatLine("Encrypting — " + levelName + "…");
                        SetCurrentProgress(pp.Percent);
                    }
                    break;

                case PreparePhase.Sharding:
                    // Once sharding starts, the encryption bar is pinned at 100, and shard
                    // progress goes to the second bar.
                    SetCurrentProgress(100);
                    if (pp.Percent != _lastOverallPct)
                    {
                        _lastOverallPct = pp.Percent;
                        SetStatLine($"Breaking into shards — {pp.ShardsDone}/{pp.ShardsTotal}…");
                        SetOverallProgress(pp.Percent);
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens the buddy picker and, on a selection, fills the recipient field
        /// with the name and stores the peer's address for the Send handler to
        /// upload shards to directly. Cancel is a no-op.
        /// </summary>
        private void OpenBuddyPicker()
        {
            // The picker is offered only with a signed-in directory session.
            DirectoryClient dir = DirectoryClient.Active;
            if (dir == null || !dir.IsLoggedIn)
            {
                MessageBox.Show(this,
                    "You're not signed in to the directory, so your buddy list isn't available.",
                    "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var form = new BuddyPickerForm())
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The order matters. Setting Text fires TextChanged, which clears
                    // _peerEndpoint, so the endpoint has to be stored after the name.
                    txtRecipient.Text = form.SelectedDisplayName;
                    _peerEndpoint = form.SelectedIp + ":" + form.SelectedPort;
                }
            }
        }

        /// <summary>
        /// Opens the find-friends (account search + friend requests) dialog, logged
        /// in as the currently-signed-in identity.
        /// </summary>
        private void OpenFindFriends()
        {
            // Search uses the same signed-in directory session; the dialog's result is not used.
            DirectoryClient dir = DirectoryClient.Active;
            if (dir == null || !dir.IsLoggedIn)
            {
                MessageBox.Show(this,
                    "You're not signed in to the directory, so search isn't available.",
                    "ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var form = new FindFriendsForm())
                form.ShowDialog(this);
        }

        // ── Incoming transfers ─────────────────────────────────────────
        //
        // Wires PeerReceiver (started here, once the main window is up and login
        // has populated the active DirectoryClient) to a MessageBox prompt via
        // OnOfferReceived's synchronous callback. Events raised by PeerReceiver
        // are marshaled onto the UI thread with BeginInvoke/Invoke before touching
        // any control, same pattern used throughout the send path above.

        protected override void OnShown(EventArgs e)
        {
            // Runs once the window is first displayed. DirectoryClient.Active is read at this
            // point rather than in the constructor.
            base.OnShown(e);

            DirectoryClient dir = DirectoryClient.Active;
            if (dir != null)
            {
                // Unsubscribe first: re-sign-in after a sign-out would otherwise stack
                // a second handler on the newly active DirectoryClient and prompt twice
                // for the same incoming request.
                dir.FriendRequestsReceived -= OnFriendRequestsReceived;
                // Both events come from the directory on another thread; their handlers hop to the
                // UI thread with BeginInvoke.
                dir.FriendRequestsReceived += OnFriendRequestsReceived;
                dir.PublicIpUpdated -= OnPublicIpUpdated;
                dir.PublicIpUpdated += OnPublicIpUpdated;
                // Shows whatever address is already known; later changes arrive through
                // PublicIpUpdated.
                ShowPublicIp(dir.PublicIp);
            }

            // The receiver starts even without a directory session; it then uses the download
            // folder chosen for a null username.
            StartReceiving();
        }

        /// <summary>The directory resolved the public IP off-thread — marshal it
        /// onto the UI thread before touching the label.</summary>
        private void OnPublicIpUpdated(string ip)
        {
            // The IsDisposed check covers a closed window, and the catch covers a handle destroyed
            // between that check and BeginInvoke.
            if (IsDisposed) return;
            try { BeginInvoke((Action)(() => ShowPublicIp(ip))); } catch { /* form may be gone */ }
        }

        /// <summary>Show the public IP block (resolved off-thread in
        /// DirectoryClient.PublicIp) — big and readable; "unavailable" when the
        /// lookup failed.</summary>
        private void ShowPublicIp(string ip)
        {
            if (lblPubIp == null) return;
            // A null or blank address shows as "unavailable".
            lblPubIp.Text = string.IsNullOrWhiteSpace(ip) ? "unavailable" : ip;
        }

        private void OnFriendRequestsReceived(List<PendingRequest> requests)
        {
            // Empty or null batches are dropped before any marshalling onto the UI thread.
            if (IsDisposed || requests == null || requests.Count == 0) return;
            try { BeginInvoke((Action)(() => PromptFriendRequests(requests))); }
            catch { /* window may be closing */ }
        }

        /// <summary>
        /// One modal Yes/No per request, in list order. Each answer is sent to the directory before
        /// the next request is shown.
        /// </summary>
        private void PromptFriendRequests(List<PendingRequest> requests)
        {
            DirectoryClient dir = DirectoryClient.Active;
            if (dir == null) return;

            foreach (PendingRequest req in requests)
            {
                // The display name is preferred, with the username used when the display name is
                // empty.
                string fromName = string.IsNullOrEmpty(req.FromDisplayName) ? req.FromUsername : req.FromDisplayName;
                bool accept = MessageBox.Show(this,
                    fromName + " wants to be your friend.\n\nAccept this request?",
                    "Friend request - ZendaNor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

                string error;
                dir.RespondFriendRequest(req.RequestId, accept, out error);
            }
        }

        /// <summary>
        /// Binds + starts PeerReceiver once login has given us a username,
        /// walking ports upward from the configured listen port until one binds,
        /// and reporting the real port (via SetListenPort) to the directory on
        /// success. A SocketException walks to the next port; any other failure
        /// is reported once and doesn't retry, since those won't be fixed by a
        /// different port.
        /// </summary>
        private void StartReceiving()
        {
            // Only one receiver per window; later calls do nothing once a receiver has been
            // promoted.
            if (_listener != null) return;

            // Each signed-in identity gets its own download folder. ShowReceiveStatus builds the
            // same path so it reports the right place.
            string downloadDir = _config.UserDownloadDir(DirectoryClient.Active?.Username);
            try { Directory.CreateDirectory(downloadDir); }
            catch { /* creation failure surfaces later, at write time */ }

            // Build a STANDALONE receiver and walk the ports. Only once a receiver
            // is confirmed listening is it promoted to _listener.
            PeerReceiver rx = null;
            // Example: a ListenPort of 9500 tries 9500 through 9525 (26 ports) and then asks the
            // system for any free port.
            int start = _config.ListenPort;
            for (int p = start; p <= start + 25; p++)
            {
                try
                {
                    rx = new PeerReceiver(p, NoPasswordSentinel, downloadDir, 0);
                    // Each attempt wires the callbacks to a new receiver, and a failed one is
                    // stopped and dropped so only the winner stays live.
                    WireReceiver(rx);
                    rx.Start();   // throws SocketException if the port is taken
                }
                catch (System.Net.Sockets.SocketException)
                {
                    try { rx?.Stop(); } catch { /* best-effort teardown of a failed bind */ }
                    rx = null;
                    continue;     // port taken / in use — try the next one
                }
                catch (Exception ex)
                {
                    // Errors other than socket errors end startup at once, with no further ports
                    // and no system-assigned fallback.
                    SetStatus("Couldn't start the receiver: " + ex.Message);
                    return;
                }
                break;            // a receiver is now confirmed listening
            }

            // Every port in range was busy — let the system assign one so we always
            // have a real, reachable listener rather than none at all.
            if (rx == null)
            {
                // Port 0 means the operating system chooses, so the real number is read back from
                // Port afterwards.
                try
                {
                    rx = new PeerReceiver(0, NoPasswordSentinel, downloadDir, 0);
                    WireReceiver(rx);
                    rx.Start();
                }
                catch (Exception ex)
                {
                    try { rx?.Stop(); } catch { /* best-effort teardown of a failed bind */ }
                    SetStatus("Couldn't start the receiver: " + ex.Message);
                    return;
                }
            }

            _listener = rx;   // promote — confirmed listening
            // The directory learns the port that is actually bound, which matters when the walk
            // moved up or the system picked one. UpnpMapper is asked to open that same port.
            DirectoryClient.Active?.SetListenPort(_listener.Port);
            UpnpMapper.EnsureReachable(_listener.Port);
            SetStatus("Online - listening for incoming files on port " + _listener.Port + ".");
        }

        private void WireReceiver(PeerReceiver rx)
        {
            // OnOfferReceived is a single assignable callback that returns the accept decision,
            // while completion and errors are ordinary events.
            rx.OnOfferReceived      = OnIncomingOffer;
            rx.TransferCompleted   += OnIncomingCompleted;
            rx.ErrorOccurred       += OnIncomingError;
        }

        // Runs on PeerReceiver's listener thread - Invoke (synchronous) back to
        // the UI thread for the actual prompt, since this has to block waiting
        // for a yes/no before the receiver decides whether to accept or reject.
        private bool OnIncomingOffer(PeerReceiver.TransferOffer offer)
        {
            try
            {
                // Invoke blocks the listener thread until the user answers. If the window is gone
                // or the prompt throws, the offer is declined.
                return (bool)Invoke((Func<bool>)(() => PromptIncomingFile(offer)));
            }
            catch
            {
                return false;
            }
        }

        private bool PromptIncomingFile(PeerReceiver.TransferOffer offer)
        {
            // Force the window forward and keep it there while the question is
            // open, so the prompt can't sit unseen behind other windows until
            // the offer times out. TopMost is restored the instant they answer.
            bool wasTopMost = TopMost;
            // TopMost is restored in finally on every exit path, including the early returns.
            try
            {
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
                TopMost = true;
                // A system chime too — the modal alone can go unnoticed for a few seconds.
                try { System.Media.SystemSounds.Asterisk.Play(); } catch { /* no sound device */ }

                // A missing sender name shows as "Someone", and the size is formatted with
                // FormatBytes.
                string sender = string.IsNullOrEmpty(offer.SenderName) ? "Someone" : offer.SenderName;
                string size   = FormatBytes(offer.FileSizeBytes);

                if (offer.PasswordProtected)
                {
                    // The typed password is not checked here. It is handed to the listener for
                    // this one transfer, and the offer is accepted.
                    string typed = PromptForTransferPassword(sender, offer.FileName, size);
                    if (typed == null) return false;                 // declined / cancelled
                    _listener?.SetNextTransferPassword(typed);       // unlocks RECEIVING only, for this one transfer
                    return true;
                }

                DialogResult result = MessageBox.Show(this,
                    sender + " wants to send you a file:\n\n" +
                    offer.FileName + "   (" + size + ")\n\n" +
                    "Accept and download it?",
                    "Incoming file - ZendaNor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                return result == DialogResult.Yes;
            }
            finally
            {
                TopMost = wasTopMost;   // never strand the window always-on-top
            }
        }

        /// <summary>
        /// A small in-theme prompt that collects the transfer password for a received
        /// transfer. Returns the typed password, or null if the receiver declined /
        /// cancelled. Colors come from ThemeManager.Colors so it looks native to the
        /// app rather than a default grey Windows dialog.
        /// </summary>
        private string PromptForTransferPassword(string who, string fileName, string size)
        {
            // A throwaway dialog built in code, coloured from the current palette and disposed
            // when the using block ends.
            var p = ThemeManager.Colors;
            using (var dlg = new Form())
            {
                dlg.Text            = "Incoming file - password required";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition   = FormStartPosition.CenterParent;
                dlg.MinimizeBox = dlg.MaximizeBox = false;
                dlg.ShowInTaskbar   = false;
                dlg.BackColor       = p.Background;
                dlg.ClientSize      = new Size(380, 168);

                var info = new Label
                {
                    Text      = who + " is sending \"" + fileName + "\" (" + size + ").\n" +
                                "It's password-protected - enter the transfer password to accept:",
                    ForeColor = p.TextPrimary,
                    BackColor = Color.Transparent,
                    AutoSize  = false,
                    Location  = new Point(16, 14),
                    Size      = new Size(348, 56),
                    Font      = ThemeManager.GetFont(9.5f, false),
                };
                var txt = new ShardTextBox { Location = new Point(16, 76), Size = new Size(348, 36), UsePasswordChar = true, Placeholder = "Transfer password" };
                var accept = new ShardButton { Text = "Accept", Style = ButtonStyle.Accent,   Location = new Point(254, 122), Size = new Size(110, 34) };
                var decline = new ShardButton { Text = "Decline", Style = ButtonStyle.Secondary, Location = new Point(136, 122), Size = new Size(110, 34) };
                // Setting DialogResult closes the modal. Closing the window by its X also returns
                // Cancel.
                accept.Click  += (s, e) => { dlg.DialogResult = DialogResult.OK; };
                decline.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; };

                dlg.Controls.Add(info);
                dlg.Controls.Add(txt);
                dlg.Controls.Add(accept);
                dlg.Controls.Add(decline);

                // An empty password is handled like Decline: the caller gets null and rejects the
                // offer.
                return dlg.ShowDialog(this) == DialogResult.OK && txt.Text.Length > 0 ? txt.Text : null;
            }
        }

        /// <summary>
        /// Runs on the receiver's thread and queues both the status text and the confirmation popup
        /// onto the UI thread.
        /// </summary>
        private void OnIncomingCompleted(string finalPath, ShardManifest manifest)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((Action)(() =>
                {
                    SetStatus("Received: " + Path.GetFileName(finalPath));
                    MessageBox.Show(this,
                        "Received \"" + Path.GetFileName(finalPath) + "\".\n\n" +
                        "Saved to:\n" + ClientConfig.DisplayPath(Path.GetDirectoryName(finalPath)),
                        "File received - ZendaNor",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }));
            }
            catch { /* window may be closing */ }
        }

        /// <summary>
        /// Receive errors use the same stats card as sends, so the card becomes visible if it was
        /// hidden.
        /// </summary>
        private void OnIncomingError(string msg)
        {
            if (IsDisposed) return;
            try
            {
                BeginInvoke((Action)(() => ShowStats(string.Empty, "Receive error: " + msg)));
            }
            catch { /* window may be closing */ }
        }

        /// <summary>
        /// Informational only - the login dialog is the real "sign in" action,
        /// this button just explains why receiving is already live (or isn't).
        /// </summary>
        private void ShowReceiveStatus()
        {
            // Without a running receiver there is no port to report, so the message only points
            // the user to sign-in.
            if (_listener == null)
            {
                MessageBox.Show(this,
                    "The receiver isn't running yet - sign in first.",
                    "Receiving - ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The address shown here is the machine's local IPv4, not the public IP shown on the
            // left card.
            string ip = GetLocalIPv4();
            string dir = _config.UserDownloadDir(DirectoryClient.Active?.Username); // per-identity, matches StartReceiving
            MessageBox.Show(this,
                "You're online and listening for incoming files - no action needed.\n\n" +
                "Give a sender this address:\n   " + ip + " : " + _listener.Port + "\n\n" +
                "Files you accept are saved to:\n   " + ClientConfig.DisplayPath(dir) + "\n\n" +
                "Your allowance:  " + RemainingText(),
                "Receiving - ZendaNor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns the first non-loopback IPv4 address of the host. Any failure, or having none,
        /// gives 127.0.0.1.
        /// </summary>
        private static string GetLocalIPv4()
        {
            try
            {
                foreach (var ip in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
            }
            catch { /* fall through to loopback */ }
            return "127.0.0.1";
        }

        private void StartTransferUI()
        {
            // The throttles are reset so the first encryption and sharding percentages of this run
            // are always drawn.
            _lastEncPct     = -1;
            _lastOverallPct = -1;

            // Show the wait cursor while the transfer runs.
            UseWaitCursor = true;

            // Send and My Address are locked while the transfer runs; Cancel
            // joins the button row instead.
            btnSend.Enabled  = false;
            // The Send button is already disabled by BtnSend_Click; doing it again here leaves the
            // button state right whoever calls this.
            btnInbox.Enabled = false;
            btnCancel.Visible = true;
            btnCancel.Enabled = true;

            // Both bars are reset and the encryption bar made visible again, since the previous
            // run's SwitchToTransferUI hid it.
            pnlStats.Visible = true;
            pbCurrent.Visible = true;
            lblEncCap.Visible = true;
            pbCurrent.Value = 0;
            pbTransfer.Value = 0;
            lblEncCap.Text = "ENCRYPTION";
            lblOverallCap.Text = "SHARDS";
            lblStatLine.Text = "Preparing…";
            lblStatus.Text = string.Empty;

            // DoLayout makes room for the stats card, and Refresh, Update and DoEvents draw the
            // new state before the background task begins.
            DoLayout();
            pnlStats.Refresh();
            Update();
            Application.DoEvents();
        }

        /// <summary>Called once manifest prep is done - hides the encryption bar
        /// and turns the remaining bar into the shard upload bar now that the
        /// real shard count exists.</summary>
        private void SwitchToTransferUI(int totalShards, int threads)
        {
            // Called from the transfer task and executed synchronously on the UI thread, so
            // uploads begin only after the bars have been relabelled.
            if (InvokeRequired) { Invoke((Action)(() => SwitchToTransferUI(totalShards, threads))); return; }
            _lastOverallPct = -1;
            pbCurrent.Visible = false;
            lblEncCap.Visible = false;
            lblOverallCap.Text = "TRANSFER";
            pbTransfer.Value = 0;
            lblStatLine.Text = string.Format("Uploading {0} shards on {1} threads…", totalShards, threads);
            pnlStats.Refresh();
        }

        private void EndTransferUI()
        {
            // Cancel is re-enabled as it is hidden, so the next transfer starts with a usable
            // Cancel button.
            if (InvokeRequired) { Invoke(new Action(EndTransferUI)); return; }
            UseWaitCursor = false;
            btnSend.Enabled    = true;
            btnInbox.Enabled = true;
            btnCancel.Visible  = false;
            btnCancel.Enabled  = true;
            // Layout runs again so Send and My Address widen back to two columns.
            DoLayout();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // No modal confirmation: signal the background task and reset the
            // window right away. The task's finally-block sees the cancellation
            // and leaves the UI as restored here.
            _cts?.Cancel();
            // Cancelling with no transfer running does nothing to the token. The window is
            // unlocked at once, and the task's later catch and finally only confirm the reset.
            SetStatLine("Cancelled.");
            EndTransferUI();
        }

        // ── Theme ──────────────────────────────────────────────────────
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Re-applies the whole palette and every font, because it also runs at startup and
            // after a scale change.
            var p = ThemeManager.Colors;

            BackColor = p.Background;
            // The top bar uses the deep background so it stands apart from the main area.
            pnlTop.BackColor  = p.BackgroundDeep;
            pnlMain.BackColor = p.Background;
            // Left/right cards paint transparent so the rounded-rect surface fill from
            // PaintCard isn't hidden behind a solid rectangle (which left visible square
            // corners outside the rounded paint).
            pnlLeft.BackColor  = Color.Transparent;
            // Transparent backgrounds on the cards let PaintCard's rounded fill show right to the
            // corners.
            pnlRight.BackColor = Color.Transparent;
            if (pnlLeds != null) pnlLeds.BackColor = p.Surface;
            if (pnlStats != null) pnlStats.BackColor = Color.Transparent;

            // LED colors
            if (_leds != null)
                foreach (var led in _leds)
                    if (led != null) led.BackColor = p.Surface;

            // Top bar labels
            foreach (Control c in pnlTop.Controls)
            {
                // Top-bar labels tagged "dim" get secondary text, and every other label there gets
                // the accent colour. The logo is then given its own font as well.
                if (c is Label lbl)
                {
                    lbl.BackColor = Color.Transparent;
                    lbl.ForeColor = (string)lbl.Tag == "dim" ? p.TextSecondary : p.Accent;
                }
                if (c is ComboBox cmb)
                {
                    cmb.BackColor = p.Surface;
                    cmb.ForeColor = p.TextPrimary;
                    cmb.Font      = ThemeManager.GetFont(9f, false);
                }
            }

            if (lblLogo != null)
            {
                lblLogo.Font      = ThemeManager.GetFont(16f, true);
                lblLogo.ForeColor = p.Accent;
                lblLogo.BackColor = Color.Transparent;
            }

            // Card labels
            StyleCardLabels(pnlRight, p);
            // Both cards go through the same tag-driven styling, so one rule sets every tagged
            // label's look.
            StyleCardLabels(pnlLeft, p);

            if (cmbEncryption != null)
            {
                cmbEncryption.BackColor = p.Surface;
                cmbEncryption.ForeColor = p.TextPrimary;
                cmbEncryption.Font      = ThemeManager.GetFont(9.5f, false);
            }

            if (lblStatLine != null)
            {
                // The stat line is the boldest text on the card at 12 pt, and its font height also
                // sets the row height DoLayout gives it.
                lblStatLine.Font      = ThemeManager.GetFont(12f, true);
                lblStatLine.ForeColor = p.Accent;
                lblStatLine.BackColor = Color.Transparent;
            }
            if (lblStatus != null)
            {
                lblStatus.Font      = ThemeManager.GetFont(9f, false);
                lblStatus.ForeColor = p.TextSecondary;
                lblStatus.BackColor = Color.Transparent;
            }
            if (pbTransfer != null) pbTransfer.BackColor = p.BackgroundDeep;
            if (pbCurrent != null)  pbCurrent.BackColor  = p.BackgroundDeep;

            if (lblEncCap != null)
            {
                lblEncCap.Font      = ThemeManager.GetFont(7.5f, true);
                lblEncCap.ForeColor = p.Accent;
                lblEncCap.BackColor = Color.Transparent;
            }
            if (lblOverallCap != null)
            {
                lblOverallCap.Font      = ThemeManager.GetFont(7.5f, true);
                lblOverallCap.ForeColor = p.Accent;
                lblOverallCap.BackColor = Color.Transparent;
            }

            // The sliders take palette colours here, replacing the fixed colour set when they were
            // built.
            if (threadSlider != null) threadSlider.BackColor = p.Surface;
            if (fontSlider   != null) fontSlider.BackColor   = p.BackgroundDeep;

            if (chkPassword != null)
            {
                chkPassword.ForeColor = p.TextSecondary;
                chkPassword.BackColor = Color.Transparent;
                chkPassword.Font      = ThemeManager.GetFont(9.5f, false);
            }

            // Re-pin geometry — font changes alter the section-header heights, so
            // every y-coordinate needs to be re-derived.
            DoLayout();
            // Layout, top bar and repaint run after all fonts change, because label heights feed
            // every y position.
            PositionTopBar();
            Invalidate(true);
            // Every card and button in the main area repaints so the painted surfaces pick up the
            // new palette.
            foreach (Control c in pnlMain.Controls) c.Invalidate();   // cards re-theme
        }

        private void StyleCardLabels(Panel card, ThemePalette p)
        {
            // Every label is styled by its Tag, and a null Tag falls to the default branch.
            if (card == null) return;
            foreach (Control c in card.Controls)
            {
                if (c is not Label lbl) continue;
                lbl.BackColor = Color.Transparent;
                string tag = (string)lbl.Tag ?? string.Empty;
                switch (tag)
                {
                    case "section":
                        lbl.Font      = ThemeManager.GetFont(7.5f, true);
                        lbl.ForeColor = p.Accent;
                        break;
                    case "accent":
                        lbl.Font      = ThemeManager.GetFont(11f, true);
                        lbl.ForeColor = p.Accent;
                        break;
                    case "dim":
                        lbl.Font      = ThemeManager.GetFont(8.5f, false);
                        lbl.ForeColor = p.TextSecondary;
                        break;
                    case "filename":
                        lbl.Font      = ThemeManager.GetFont(9.5f, true);
                        lbl.ForeColor = p.TextPrimary;
                        break;
                    case "filesize":
                        lbl.Font      = ThemeManager.GetFont(8.5f, false);
                        lbl.ForeColor = p.TextSecondary;
                        break;
                    case "pubipcap":
                        lbl.Font      = ThemeManager.GetFont(7.5f, true);
                        lbl.ForeColor = p.Accent;
                        break;
                    case "pubip":
                        // Big, bold, monospace — the address someone types in.
                        lbl.Font      = new Font("Consolas", 28f * ThemeManager.FontScale, FontStyle.Bold);
                        // The address font is built from scratch and scaled by hand. Example:
                        // scale 1.5 gives a 42-point Consolas font.
                        lbl.ForeColor = p.Accent;
                        break;
                    default:
                        lbl.Font      = ThemeManager.GetFont(9.5f, false);
                        lbl.ForeColor = p.TextPrimary;
                        break;
                }
            }
        }

        // ── Factory helpers ────────────────────────────────────────────
        private Label MakeSectionLabel(string text, int x, int y)
        {
            // The section text is upper-cased. Example: "Selected File" becomes "SELECTED FILE".
            return new Label
            {
                Text     = text.ToUpperInvariant(),
                Location = new Point(x, y),
                AutoSize = true,
                Tag      = "section"
            };
        }

        /// <summary>Finds the first direct child control of <paramref name="parent"/> that is of type T and has a matching Tag, or default if none.</summary>
        private T FindControl<T>(Control parent, string tag) where T : Control
        {
            // Every Tag this form sets is a string or null. A Tag of any other type would make the
            // string cast throw.
            foreach (Control c in parent.Controls)
            {
                if (c is T t && (string)c.Tag == tag) return t;
            }
            return default;
        }

        /// <summary>
        /// Four quarter arcs clockwise from the top-left, joined by CloseFigure. The radius must be
        /// at most half the rectangle's smaller side. The caller owns the returned path and
        /// disposes it.
        /// </summary>
        private GraphicsPath RoundedRect(Rectangle r, int radius)
        {
            var path = new GraphicsPath();
            path.AddArc(r.X,           r.Y,            radius * 2, radius * 2, 180, 90);
            path.AddArc(r.Right - radius * 2, r.Y,     radius * 2, radius * 2, 270, 90);
            path.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(r.X,           r.Bottom - radius * 2, radius * 2, radius * 2, 90,  90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Binary units with one decimal. Example: 1,572,864 gives "1.5 MB", and 1023 gives "1023
        /// B".
        /// </summary>
        private static string FormatBytes(long b)
        {
            if (b >= 1024L*1024*1024) return $"{b/1_073_741_824.0:F1} GB";
            if (b >= 1024*1024)       return $"{b/1_048_576.0:F1} MB";
            if (b >= 1024)            return $"{b/1024.0:F1} KB";
            return $"{b} B";
        }

        // ── Clean up ───────────────────────────────────────────────────
        protected override void OnResize(EventArgs e)
        {
            // base.OnResize raises Resize, so the BuildUI handler runs before the explicit layout
            // here, and the top bar is re-pinned after.
            base.OnResize(e);
            DoLayout();
            PositionTopBar();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The listener is stopped when the window closes, and removing the handler keeps the
            // static ThemeChanged event from calling into a closed window.
            try { _listener?.Stop(); } catch { /* already stopped */ }
            ThemeManager.ThemeChanged -= OnThemeChanged;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Only the components container is released here; the controls are disposed by the
            // base Form.
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Font-based auto-scaling against a 6 × 13 base unit; the user's display size itself is
        /// applied separately through FontScale and Sc.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ResumeLayout(false);
        }
    }
}

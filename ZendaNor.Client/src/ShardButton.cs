using System.Drawing;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    /// <summary>
    /// A flat themed button: Accent (the main action), Secondary or Danger, with hover and a
    /// greyed disabled look. It paints itself from ThemeManager.Colors on every paint.
    /// </summary>
    public class ShardButton : Button
    {
        private ButtonStyle _style = ButtonStyle.Accent;

        public ShardButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            Cursor = Cursors.Hand;
            Size = new Size(120, 36);
        }

        public ButtonStyle Style
        {
            get => _style;
            set { _style = value; Invalidate(); }
        }

        protected override void OnMouseEnter(System.EventArgs e) { Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(System.EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            ThemePalette p = ThemeManager.Colors;
            // Read from the pointer itself: a modal dialog opened by a click swallows MouseLeave.
            bool hover = ClientRectangle.Contains(PointToClient(Cursor.Position));
            Color fill, text, border;
            if (!Enabled)
            {
                fill = p.BackgroundAlt; text = p.TextDisabled; border = p.Border;
            }
            else if (_style == ButtonStyle.Accent)
            {
                fill = hover ? p.AccentHover : p.Accent; text = p.BackgroundDeep; border = p.AccentDark;
            }
            else if (_style == ButtonStyle.Danger)
            {
                fill = hover ? ControlPaint.Light(p.Error) : p.Error; text = Color.White; border = ControlPaint.Dark(p.Error);
            }
            else
            {
                fill = hover ? p.BackgroundAlt : p.Surface; text = p.TextPrimary; border = hover ? p.Accent : p.Border;
            }

            e.Graphics.Clear(fill);
            using (var pen = new Pen(border, 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            using (Font font = ThemeManager.GetFont(9.5f, _style == ButtonStyle.Accent))
                TextRenderer.DrawText(e.Graphics, Text, font, ClientRectangle, text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}

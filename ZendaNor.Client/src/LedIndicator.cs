/*
 * Draws a round status lamp entirely in its own paint handler, with no child controls. Setting
 * IsOn stores the state and forces a repaint. OnPaint then draws either a lit disc in the theme's
 * accent colours, with a soft outer glow, a highlight and a rim, or a dark unlit disc with a faint
 * gloss. Colours are read from ThemeManager.Colors on every paint, so a repaint after a theme
 * change is enough to restyle it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZendaNor.Client;

public class LedIndicator : Control
{
    private bool _isOn;

    public bool IsOn
    {
        get => _isOn;
        // Every assignment repaints, even when the value is unchanged.
        set { _isOn = value; Invalidate(); }
    }

    public LedIndicator()
    {
        // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes OnPaint draw
        // everything into an off-screen buffer, so there is no background erase to flicker.
        // ResizeRedraw repaints on resize because the geometry depends on Width and Height.
        SetStyle(ControlStyles.UserPaint
               | ControlStyles.ResizeRedraw
               | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(24, 24);
        // Repaints when the theme changes so the accent colour follows it; the handler is
        // removed at Dispose, so the static event doesn't keep this control reachable.
        ThemeManager.ThemeChanged += OnThemeChanged;
    }

    private void OnThemeChanged(object sender, System.EventArgs e) => Invalidate();

    protected override void Dispose(bool disposing)
    {
        // The static event is detached only on explicit disposal (disposing true), when releasing
        // managed references is allowed.
        if (disposing) ThemeManager.ThemeChanged -= OnThemeChanged;
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.CompositingQuality = CompositingQuality.HighQuality;

        ThemePalette colors = ThemeManager.Colors;

        // The body is inset 3 px on each side, leaving a ring for the glow. The -1 keeps the rim
        // pen inside the client area. For the default 24x24 size this gives a 17x17 body at (3,3).
        int pad = 3;
        Rectangle rect = new Rectangle(pad, pad, Width - pad * 2 - 1, Height - pad * 2 - 1);

        if (_isOn)
        {
            // The glow spans the whole control, so it shows only in the 3 px band around the body
            // and through the body's edges.
            Rectangle glowRect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath glowPath = new GraphicsPath())
            {
                glowPath.AddEllipse(glowRect);
                using (PathGradientBrush glowBrush = new PathGradientBrush(glowPath))
                {
                    glowBrush.CenterPoint = new PointF(Width / 2f, Height / 2f);
                    glowBrush.CenterColor = Color.FromArgb(180, colors.Accent);
                    // Alpha falls from 180 at the centre to 0 at the ellipse edge, giving a halo
                    // that fades out.
                    glowBrush.SurroundColors = new[] { Color.FromArgb(0, colors.Accent) };
                    g.FillEllipse(glowBrush, glowRect);
                }
            }

            // The layers are drawn back to front: glow, solid body, highlight, then rim. Each
            // later layer paints over the earlier ones.
            using (SolidBrush fill = new SolidBrush(colors.Accent))
            {
                g.FillEllipse(fill, rect);
            }
            using (GraphicsPath highlightPath = new GraphicsPath())
            {
                highlightPath.AddEllipse(rect);
                using (PathGradientBrush highlightBrush = new PathGradientBrush(highlightPath))
                {
                    // The highlight centre sits 35% across and 30% down the body. For the 17x17
                    // body at (3,3) that is (8.95, 8.1), upper left of centre.
                    highlightBrush.CenterPoint = new PointF(rect.X + rect.Width * 0.35f, rect.Y + rect.Height * 0.30f);
                    highlightBrush.CenterColor = Color.FromArgb(200, 255, 245, 200);
                    highlightBrush.SurroundColors = new[] { Color.FromArgb(0, colors.Accent) };
                    g.FillEllipse(highlightBrush, rect);
                }
            }

            using (Pen rim = new Pen(Color.FromArgb(220, colors.AccentHover), 1f))
            {
                g.DrawEllipse(rim, rect);
            }
        }
        else
        {
            // The unlit state uses fixed dark colours rather than theme colours, so only the lit
            // state follows the theme.
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(35, 33, 30)))
            {
                g.FillEllipse(fill, rect);
            }
            // The gloss is a small ellipse in the upper part of the body, half its width and 30%
            // of its height.
            RectangleF glossRect = new RectangleF(
                rect.X + rect.Width * 0.20f, rect.Y + rect.Height * 0.12f,
                rect.Width * 0.50f, rect.Height * 0.30f);
            using (GraphicsPath glossPath = new GraphicsPath())
            {
                glossPath.AddEllipse(glossRect);
                using (PathGradientBrush glossBrush = new PathGradientBrush(glossPath))
                {
                    glossBrush.CenterColor = Color.FromArgb(35, 255, 255, 255);
                    glossBrush.SurroundColors = new[] { Color.FromArgb(0, 0, 0, 0) };
                    g.FillEllipse(glossBrush, glossRect);
                }
            }

            using (Pen rim = new Pen(Color.FromArgb(60, 58, 52), 1f))
            {
                g.DrawEllipse(rim, rect);
            }
        }
    }
}

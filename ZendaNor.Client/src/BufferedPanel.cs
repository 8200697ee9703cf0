using System.Windows.Forms;

namespace ZendaNor.Client
{
    // A panel with double-buffering on, so it repaints without flicker.
    public class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            // AllPaintingInWmPaint together with OptimizedDoubleBuffer skips the separate
            // background erase, which is what removes the flicker; ResizeRedraw repaints the whole
            // panel on resize.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
        }
    }
}

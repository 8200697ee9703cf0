/*
 * Holds the sixteen colours that screens read through ThemeManager.Colors; SignupForm, for
 * example, takes its background, text, accent, success and error colours from here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZendaNor.Client
{
    /// <summary>
    /// The colour palette every screen of the app pulls from.
    /// </summary>
    public class ThemePalette
    {
        /// <summary>
        /// Every property is settable and none has a default here, so any colour left unset stays
        /// Color.Empty.
        /// </summary>
        public Color Background { get; set; }
        public Color BackgroundAlt { get; set; }
        public Color BackgroundDeep { get; set; }
        public Color Surface { get; set; }
        public Color Border { get; set; }
        public Color TextPrimary { get; set; }
        public Color TextSecondary { get; set; }
        public Color TextDisabled { get; set; }
        public Color Accent { get; set; }
        public Color AccentHover { get; set; }
        public Color AccentDark { get; set; }
        public Color Success { get; set; }
        public Color Error { get; set; }
        public Color Warning { get; set; }
        public Color LedIdle { get; set; }
        public Color LedActive { get; set; }
    }
}

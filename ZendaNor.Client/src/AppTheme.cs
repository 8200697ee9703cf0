/*
 * Names the app's colour themes and the visual roles a button can take.
 */
namespace ZendaNor.Client
{
    public enum AppTheme
    {
        Dark = 0,
        Light = 1,
        System = 2
    }

    public enum ButtonStyle
    {
        Accent = 0,
        Secondary = 1,
        Danger = 2
    }
}

/*
 * Visual style variants for the custom buttons, and an optional glyph drawn on them.
 */
namespace Bribetro.LostArkManager.UI
{
    internal enum MidnightButtonStyle
    {
        Primary,
        Secondary,
        Text,
        Underline,
        Language,
        Chrome
    }

    internal enum ButtonGlyph
    {
        None,
        History
    }
}

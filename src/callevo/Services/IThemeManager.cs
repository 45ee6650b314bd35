/*
 * Declares theme handling: a settable current theme and its colors, and applying themes to a
 * control or a form. It also gives per-theme lookups of colors, name, emoji and darkness, and
 * raises a change event. ThemeType names four Light and four Dark themes.
 */
namespace callevo.Services;

/// <summary>
/// Service interface for managing application themes
/// </summary>
public interface IThemeManager
{
    event EventHandler<ThemeChangedEventArgs> ThemeChanged;
    
    ThemeType CurrentTheme { get; set; }
    ThemeColors CurrentColors { get; }
    
    void ApplyTheme(ThemeType theme);
    void ApplyThemeToControl(Control control);
    void ApplyThemeToForm(Form form);
    ThemeColors GetThemeColors(ThemeType theme);
    string GetThemeName(ThemeType theme);
    string GetThemeEmoji(ThemeType theme);
    bool IsDarkTheme(ThemeType theme);
}

/// <summary>
/// Available application themes
/// </summary>
public enum ThemeType
{
    FireLight,
    OceanLight,
    ForestLight,
    SunsetLight,
    JellyfishDark,
    MidnightDark,
    CyberpunkDark,
    AuroraDark
}

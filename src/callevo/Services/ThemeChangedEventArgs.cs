using System;

namespace callevo.Services;

/// <summary>
/// Event arguments for theme changes
/// </summary>
public class ThemeChangedEventArgs : EventArgs
{
    public ThemeType OldTheme { get; set; }
    public ThemeType NewTheme { get; set; }
    /// <summary>
    /// Colors may be null, so handlers must check before using it.
    /// </summary>
    public ThemeColors? Colors { get; set; }
}

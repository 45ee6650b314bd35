/*
 * Holds one theme's palette as settable System.Drawing colors, grouped into primary, secondary,
 * background, text, status and control roles, plus an IsDarkTheme flag. ThemeChangedEventArgs
 * carries one in its nullable Colors property.
 */
using System.Drawing;

namespace callevo.Services;

/// <summary>
/// Color definitions for each theme
/// </summary>
public class ThemeColors
{
    // Primary colors
    public Color Primary { get; set; }
    /// <summary>
    /// Until assigned, every color is Color.Empty and IsDarkTheme is false, so a freshly
    /// constructed instance has no usable palette.
    /// </summary>
    public Color PrimaryDark { get; set; }
    public Color PrimaryLight { get; set; }
    
    // Secondary colors
    public Color Secondary { get; set; }
    public Color Accent { get; set; }
    
    // Background colors
    public Color Background { get; set; }
    public Color Surface { get; set; }
    public Color SurfaceLight { get; set; }
    
    // Text colors
    public Color TextPrimary { get; set; }
    public Color TextSecondary { get; set; }
    public Color TextDisabled { get; set; }
    
    // Status colors
    public Color Success { get; set; }
    public Color Warning { get; set; }
    public Color Error { get; set; }
    public Color Info { get; set; }
    
    // UI Element colors
    public Color ButtonBackground { get; set; }
    public Color ButtonHover { get; set; }
    public Color ButtonPressed { get; set; }
    public Color ButtonText { get; set; }
    
    public Color ToolbarBackground { get; set; }
    public Color StatusBarBackground { get; set; }
    public Color BorderColor { get; set; }
    public Color SelectionBackground { get; set; }
    public Color SelectionText { get; set; }
    
    // Special
    public bool IsDarkTheme { get; set; }
    
}

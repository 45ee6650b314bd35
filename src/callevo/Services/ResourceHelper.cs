using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using callevo.Properties;

namespace callevo.Services;

/// <summary>
/// Helper class to access embedded project resources
/// Provides easy access to icons and images stored in the assets folder
/// </summary>
public static class ResourceHelper
{
    /// <summary>
    /// Looks up resources in this assembly only; names are case-sensitive.
    /// </summary>
    private static readonly Assembly Assembly = typeof(ResourceHelper).Assembly;
    private const string ResourceNamespace = "callevo";

    /// <summary>
    /// Load an icon from embedded resources
    /// </summary>
    public static Icon? LoadIcon(string resourceName)
    {
        // Any exception yields null, so callers must handle a null icon.
        try
        {
            // Try with project namespace and assets folder
            var fullResourceName = $"{ResourceNamespace}.assets.{resourceName}";
            using var stream = Assembly.GetManifestResourceStream(fullResourceName);
            if (stream != null)
            {
                return new Icon(stream);
            }

            // Fallback: try without namespace but with assets folder
            using var stream2 = Assembly.GetManifestResourceStream($"assets.{resourceName}");
            if (stream2 != null)
            {
                return new Icon(stream2);
            }
        }
        catch (Exception)
        {
            // Silently fail
        }

        return null;
    }

    /// <summary>
    /// Load an image from embedded resources
    /// </summary>
    public static Image? LoadImage(string resourceName)
    {
        try
        {
            // Try with project namespace and assets folder
            var fullResourceName = $"{ResourceNamespace}.assets.{resourceName}";
            var stream = Assembly.GetManifestResourceStream(fullResourceName);
            
            // If not found with hyphen, try with underscore (filenames with hyphens are converted to underscores)
            if (stream == null && resourceName.Contains('-'))
            {
                var underscoreName = resourceName.Replace('-', '_');
                var fullResourceName2 = $"{ResourceNamespace}.assets.{underscoreName}";
                stream = Assembly.GetManifestResourceStream(fullResourceName2);
            }
            
            if (stream != null)
            {
                using var loaded = Image.FromStream(stream);
                var img = new Bitmap(loaded);
                stream.Dispose();
                return img;
            }

            // Fallback: try without namespace but with assets folder
            var stream2 = Assembly.GetManifestResourceStream($"assets.{resourceName}");
            if (stream2 != null)
            {
                using var loaded = Image.FromStream(stream2);
                var img = new Bitmap(loaded);
                stream2.Dispose();
                return img;
            }
        }
        catch (Exception)
        {
            // Silently fail
        }

        return null;
    }

    /// <summary>
    /// Get the light theme app icon
    /// </summary>
    public static Icon? GetAppIcon()
    {
        // Falls back to the stock application icon when the resource property is null.
        return Resources.about ?? SystemIcons.Application;
    }

    /// <summary>
    /// Get the dark theme app icon
    /// </summary>
    public static Icon? GetAppIconDark()
    {
        return Resources.about2 ?? SystemIcons.Application;
    }

    /// <summary>
    /// Get the MBX icon
    /// </summary>
    public static Icon? GetMbxIcon()
    {
        return Resources.mbx ?? SystemIcons.Application;
    }

    /// <summary>
    /// Get the MBX Remote app icon
    /// </summary>
    public static Icon? GetMBXRemoteIcon()
    {
        return Resources.MBXRemote ?? SystemIcons.Application;
    }

    /// <summary>
    /// Get the Jelly icon
    /// </summary>
    public static Icon? GetJellyIcon()
    {
        // Falls back to a system icon, unlike the image getters below, which may return null.
        return LoadIcon("TNTQL_jellyfish.ico") ?? SystemIcons.Application;
    }

    /// <summary>
    /// Get the Jelly thumbnail image
    /// </summary>
    public static Image? GetJellyThumbnail()
    {
        return LoadImage("Jelly-t.png");
    }

    /// <summary>
    /// Get the about icon
    /// </summary>
    public static Icon? GetAboutIcon()
    {
        return Resources.about ?? SystemIcons.Information;
    }

    /// <summary>
    /// Get the MBX logo image
    /// </summary>
    public static Image? GetMbxLogo()
    {
        return LoadImage("mbx.png");
    }

    /// <summary>
    /// Get the about image
    /// </summary>
    public static Image? GetAboutImage()
    {
        return LoadImage("about.png");
    }

    /// <summary>
    /// Get the mascot image
    /// </summary>
    public static Image? GetMascotImage()
    {
        return LoadImage("mbx-jelly.png");
    }

    /// <summary>
    /// Get placeholder image for the given icon mode
    /// </summary>
    public static Image? GetPlaceholderImage(int iconMode, bool isDarkTheme = false)
    {
        // isDarkTheme does not affect the choice; any iconMode outside 0 to 3 loads the same image
        // as 0.
        return iconMode switch
        {
            0 => LoadImage("dorvelor_t._light.png"),
            1 => LoadImage("TNTQL_jellyfish_light.png"),
            2 => LoadImage("mbx.png"),
            3 => LoadImage("about.png"),
            _ => LoadImage("dorvelor_t._light.png")
        };
    }

    /// <summary>
    /// List all embedded resources
    /// </summary>
    public static string[] GetEmbeddedResourceNames()
    {
        // Lists the exact names the lookups must match when a load returns null.
        return Assembly.GetManifestResourceNames();
    }
}

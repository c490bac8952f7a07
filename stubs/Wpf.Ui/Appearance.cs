// Stand-in for the WPF-UI package (Wpf.Ui.Appearance), which no registry here serves.
// Only the types and members that src/ uses, as plain WPF.
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

/// <summary>Puts the accent colour into the application's resources.</summary>
public static class ApplicationAccentColorManager
{
    /// <summary>
    /// Sets SystemAccentColor and its Primary, Secondary and Tertiary shades (lighter on a dark
    /// theme, darker on a light one), each also as a brush named with the suffix "Brush".
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme theme, bool systemGlassColor, bool updateVisibleWindows)
    {
        var res = Application.Current?.Resources;
        if (res == null) return;
        var sign = theme == ApplicationTheme.Dark ? 1 : -1;
        Set(res, "SystemAccentColor", systemAccent);
        Set(res, "SystemAccentColorPrimary", Shade(systemAccent, sign * 0.15));
        Set(res, "SystemAccentColorSecondary", Shade(systemAccent, sign * 0.30));
        Set(res, "SystemAccentColorTertiary", Shade(systemAccent, sign * 0.45));
    }

    static void Set(ResourceDictionary res, string key, Color c)
    {
        res[key] = c;
        var b = new SolidColorBrush(c);
        b.Freeze();
        res[key + "Brush"] = b;
    }

    /// <summary>Moves each channel toward white (f &gt; 0) or black (f &lt; 0) by the share f.</summary>
    static Color Shade(Color c, double f)
    {
        byte M(byte v) => (byte)Math.Round(f >= 0 ? v + (255 - v) * f : v * (1 + f));
        return Color.FromArgb(c.A, M(c.R), M(c.G), M(c.B));
    }
}

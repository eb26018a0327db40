using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace BeltaTor;

/// <summary>Desktop UX preferences the in-app General settings page controls;
/// persisted alongside the rest of the app's local data.</summary>
public static class DisplaySettings
{
    /// <summary>(hex, label) pairs the General page offers as theme accents, in order. The first
    /// is the palette's own sage, so existing installs read the same until they pick another.</summary>
    public static readonly IReadOnlyList<(string Hex, string Name)> Themes =
    [
        ("#6B9E78", "Landedex"), ("#1074B9", "Blue"), ("#1DAEEC", "Light Blue"),
        ("#3F51B5", "Indigo"), ("#673AB7", "Deep Purple"),
    ];

    // the sage tints the app draws with, and how far each is shaded from the base.
    static readonly (string Hex, double Shade)[] Sage =
    [
        ("#6B9E78", 0), ("#7DAA88", 0.15), ("#5F8F6C", -0.1), ("#4A7556", -0.3),
    ];
    /// <summary>
    /// Filled once on first Apply and keyed by brush, so each brush keeps its original shade and
    /// alpha across later recolours.
    /// </summary>
    static readonly Dictionary<SolidColorBrush, (double Shade, byte Alpha)> Brushes = [];
    /// <summary>
    /// Light steps shade toward white and dark steps toward black, so the accent ramp tracks the
    /// chosen hex.
    /// </summary>
    static readonly (string Key, double Shade)[] AccentColors =
    [
        ("SystemAccentColor", 0), ("SystemAccentColorLight1", 0.15), ("SystemAccentColorLight2", 0.25),
        ("SystemAccentColorLight3", 0.45), ("SystemAccentColorDark1", -0.1), ("SystemAccentColorDark2", -0.3),
        ("SystemAccentColorDark3", -0.43),
    ];

    static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeltaTor", "settings.json");

    public static string Theme
    {
        get
        {
            try
            {
                // A missing file, an unreadable file, or a hex not in Themes all yield the first
                // theme.
                if (!System.IO.File.Exists(File)) return Themes[0].Hex;
                using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(File));
                return doc.RootElement.TryGetProperty("theme", out var t) && Themes.Any(x => x.Hex == t.GetString())
                    ? t.GetString()! : Themes[0].Hex;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return Themes[0].Hex; }
        }
        set
        {
            try
            {
                // Creates the BeltaTor folder on first save; a failed write still applies the
                // colour for this session.
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                // Rewrites the whole file with only the theme key.
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(new Dictionary<string, string> { ["theme"] = value }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Apply(value);
        }
    }

    /// <summary>Takes on every tint in the app, shaded around the one chosen.</summary>
    public static void Apply(string hex)
    {
        // Brushes are collected on the first call only; brushes added to resources afterwards are
        // not recoloured.
        if (Brushes.Count == 0) Collect(Application.Current.Resources);
        var c = Parse(hex);
        foreach (var (brush, (shade, alpha)) in Brushes)
        { var v = Shade(c, shade); brush.Color = Windows.UI.Color.FromArgb(alpha, v.R, v.G, v.B); }
        foreach (var (key, shade) in AccentColors) Application.Current.Resources[key] = Shade(c, shade);
    }

    /// <summary>Finds every sage brush in the resource tree — including the dictionaries merged
    /// into the app's theme dictionaries — and remembers how far each one was shaded.</summary>
    static void Collect(ResourceDictionary d)
    {
        foreach (var v in d.Values)
            if (v is SolidColorBrush b)
                if (Sage.FirstOrDefault(s =>
                { var c = Parse(s.Hex); return c.R == b.Color.R && c.G == b.Color.G && c.B == b.Color.B; }) is { Hex: not null } hit)
                    Brushes[b] = (hit.Shade, b.Color.A);
        foreach (var m in d.MergedDictionaries) Collect(m);
        // Theme dictionaries are searched too, so light and dark variants both follow the chosen
        // accent.
        foreach (var t in d.ThemeDictionaries.Values.OfType<ResourceDictionary>()) Collect(t);
    }

    /// <summary>
    /// Expects "#RRGGBB"; shorter input throws, and any alpha is forced opaque.
    /// </summary>
    static Windows.UI.Color Parse(string hex) => Windows.UI.Color.FromArgb(255,
        Convert.ToByte(hex.Substring(1, 2), 16),
        Convert.ToByte(hex.Substring(3, 2), 16),
        Convert.ToByte(hex.Substring(5, 2), 16));

    static Windows.UI.Color Shade(Windows.UI.Color c, double amount)
    {
        // Positive amounts blend toward 255, negative toward 0: with v=100, 0.15 gives 123 and
        // -0.3 gives 70.
        byte S(byte v) => (byte)Math.Clamp(amount >= 0 ? v + (255 - v) * amount : v * (1 + amount), 0, 255);
        return Windows.UI.Color.FromArgb(255, S(c.R), S(c.G), S(c.B));
    }
}

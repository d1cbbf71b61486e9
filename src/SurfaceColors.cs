/*
 * Holds a palette as hex color strings, compares palettes field by field, and turns one into
 * opaque Colors that Blend can mix.
 */
using System.Drawing;
using System.Globalization;

public sealed class SurfacePalette {
    public string id { get; set; }
    public string background { get; set; }
    public string foreground { get; set; }
    public string muted { get; set; }
    public string accent { get; set; }
    public string accentText { get; set; }
    /// <summary>
    /// True for the same instance or when all six strings match exactly; one null and one non-null
    /// gives false.
    /// </summary>
    internal static bool Same(SurfacePalette a, SurfacePalette b) { return ReferenceEquals(a, b) || (a != null && b != null && a.id==b.id && a.background==b.background && a.foreground==b.foreground && a.muted==b.muted && a.accent==b.accent && a.accentText==b.accentText); }
}
internal sealed class SurfaceColors {
    internal readonly Color Background, Foreground, Muted, Accent, AccentText;
    internal SurfaceColors(SurfacePalette palette) {
        Background=Read(palette.background); Foreground=Read(palette.foreground); Muted=Read(palette.muted); Accent=Read(palette.accent); AccentText=Read(palette.accentText);
    }
    /// <summary>
    /// Skips the first character, parses the rest as hex and forces alpha to 0xFF, so "#336699"
    /// becomes opaque.
    /// </summary>
    private static Color Read(string value) { return Color.FromArgb((int)uint.Parse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture) | unchecked((int)0xFF000000)); }
    /// <summary>
    /// Linear mix per channel, truncated: R 0 to 200 at 0.5 gives 100. Results outside 0–255 make
    /// FromArgb throw.
    /// </summary>
    internal static Color Blend(Color from, Color to, float amount) { return Color.FromArgb((int)(from.R+(to.R-from.R)*amount), (int)(from.G+(to.G-from.G)*amount), (int)(from.B+(to.B-from.B)*amount)); }
}

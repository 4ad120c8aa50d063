using System.Text.RegularExpressions;

namespace Veil.Core;

/// <summary>Turning a pair of decimal degrees into something a person can read or open.</summary>
public static class Geo
{
    /// <summary>
    /// The sign becomes the hemisphere letter, so −33.5 shows as "33.500000° S".
    /// </summary>
    public static string Text(double lat, double lon) =>
        $"{Math.Abs(lat).ToString("0.000000", Fmt.Inv)}° {(lat < 0 ? "S" : "N")}, " +
        $"{Math.Abs(lon).ToString("0.000000", Fmt.Inv)}° {(lon < 0 ? "W" : "E")}";

    /// <summary>
    /// Signed values in the invariant culture, so a comma-decimal culture cannot split the query
    /// string.
    /// </summary>
    public static string MapUrl(double lat, double lon) =>
        $"https://www.openstreetmap.org/?mlat={lat.ToString("0.000000", Fmt.Inv)}" +
        $"&mlon={lon.ToString("0.000000", Fmt.Inv)}#map=15/{lat.ToString("0.000000", Fmt.Inv)}/" +
        $"{lon.ToString("0.000000", Fmt.Inv)}";

    /// <summary>Plausibility only: a decimal pair inside the globe's range at all.
    /// Exactly 0,0 is also rejected: that is "unknown" written as a real position
    /// (the Gulf of Guinea), and storing it would claim something Veil does not know.</summary>
    public static bool Valid(double lat, double lon) =>
        lat is >= -90 and <= 90 && lon is >= -180 and <= 180 && (lat != 0 || lon != 0);

    /// <summary>Two decimal degrees, latitude first, with either comma or full stop as
    /// the decimal separator. Three numbers do not parse: truncating to two would
    /// place a photograph somewhere wrong. "48.8584,2.2945" becomes
    /// 48.8584° N, 2.2945° E, which is the Eiffel Tower.</summary>
    public static (double Lat, double Lon)? Parse(string text)
    {
        // Each number takes at most one separator and its digits. "48,8584, 2,2945" gives two
        // numbers, but "48,2" is read as one.
        var ms = Regex.Matches(text, @"[-+]?\d+(?:[.,]\d+)?");
        if (ms.Count != 2) return null;
        var x = Num(ms[0].Value);
        var y = Num(ms[1].Value);
        // An S or W anywhere in the text makes that coordinate negative, whatever sign it was
        // written with.
        var u = text.ToUpperInvariant();
        if (u.Contains('S')) x = -Math.Abs(x);
        if (u.Contains('W')) y = -Math.Abs(y);
        // Only the range is checked here. Unlike Valid, 0,0 is accepted.
        return x is >= -90 and <= 90 && y is >= -180 and <= 180 ? (Lat: x, Lon: y) : null;
    }

    /// <summary>A comma where the full stop belongs is read as the decimal separator.</summary>
    internal static double Num(string s) => double.Parse(s.Replace(',', '.'), Fmt.Inv);
}

/*
 * Extracts a latitude/longitude pair from Google Maps link text or from a plain "lat, lng" string.
 * It also checks whether a URL points at an accepted Google host. TryParse runs four regexes in a
 * fixed priority order and returns the first pair that parses under the invariant culture and
 * passes IsValidCoord. IsAllowedGoogleUrl works on its own and only validates the URL; it never
 * extracts coordinates.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Helpers;

/// <summary>
/// Parses Google Maps share links (maps.app.goo.gl / google.com/maps / g.co)
/// and extracts a canonical (lat, lng) pair.
/// </summary>
public static class GoogleMapLinkParser
{
    // Google Maps typically embeds the real coordinate of the selected place
    // inside the data-param as "!3d<lat>!4d<lng>", so it is tried before the map center.
    private static readonly Regex PlaceCoordRegex = new(@"!3d(-?\d+(?:\.\d+)?)!4d(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
    /// <summary>
    /// A comma or its URL-encoded form %2C may separate the numbers, so "?q=10.5%2C106.7" yields
    /// (10.5, 106.7).
    /// </summary>
    private static readonly Regex QueryCoordRegex = new(@"[?&](?:q|query|ll|sll|daddr|saddr|center|destination|origin)=(-?\d+(?:\.\d+)?)\s*(?:,|%2C)\s*(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CameraCoordRegex = new(@"@(-?\d+(?:\.\d+)?),(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
    /// <summary>
    /// This pattern is anchored to the whole input, so it matches only bare text such as "10.77;
    /// 106.70" or "10.77 106.70", never a full URL.
    /// </summary>
    private static readonly Regex PlainCoordRegex = new(@"^\s*(-?\d+(?:\.\d+)?)\s*[,;\s]\s*(-?\d+(?:\.\d+)?)\s*$", RegexOptions.Compiled);

    private static readonly string[] AllowedHostSuffixes =
    {
        "goo.gl", "google.com", "google.com.vn", "google.co.uk", "google.de", "google.fr", "google.co.jp", "g.co"
    };

    public static (double Lat, double Long)? TryParse(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;

        // The array order is the priority. For a link that holds both "@10.77,106.70,17z" and
        // "!3d10.7769!4d106.7009", the place pair (10.7769, 106.7009) wins over the camera pair.
        // Only the first match of each regex is checked, and a match that fails validation falls
        // through to the next pattern.
        var patterns = new[] { PlaceCoordRegex, QueryCoordRegex, CameraCoordRegex, PlainCoordRegex };
        foreach (var regex in patterns)
        {
            var m = regex.Match(input);
            if (!m.Success) continue;

            if (double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) &&
                IsValidCoord(lat, lng))
            {
                return (lat, lng);
            }
        }

        return null;
    }

    public static bool IsValidCoord(double lat, double lng)
    {
        if (double.IsNaN(lat) || double.IsNaN(lng)) return false;
        if (lat < -90 || lat > 90) return false;
        if (lng < -180 || lng > 180) return false;
        // The pair (0, 0) is treated as unset and rejected, which follows the same rule
        // FillAddressCoord uses.
        if (lat == 0 && lng == 0) return false;
        return true;
    }

    public static bool IsAllowedGoogleUrl(string url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url)) return false;

        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed)) return false;
        if (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) return false;

        // Lowercasing and dropping a trailing dot let "Maps.Google.COM." compare equal to the
        // listed suffixes.
        var host = parsed.Host.ToLowerInvariant().TrimEnd('.');
        foreach (var suffix in AllowedHostSuffixes)
        {
            // The host must equal the suffix or have a dot just before it, so maps.google.com
            // matches google.com while notgoogle.com does not.
            if (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal))
            {
                uri = parsed;
                return true;
            }
        }

        return false;
    }
}

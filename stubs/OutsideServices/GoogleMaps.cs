// Stand-in for Google Maps (maps.googleapis.com): place autocomplete, geocoding by address or
// place id, and directions, as LocationService and GoogleMapService call them; and the short share
// links (maps.app.goo.gl) OrderAddressService follows, redirected to the full link of a point drawn
// from the link's code, here under www.google.com. A place id carries
// the text it was suggested for; coordinates come from the address text (the same address always
// lands on the same point inside Vietnam); a distance is the great-circle length between the two
// points, whether given as "lat,lng" or as an address.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace OutsideServices;

public static class GoogleMaps
{
    public static void MapGoogleMaps(this WebApplication app)
    {
        app.MapGet("/maps.app.goo.gl/{code}", (string code) =>
        {
            var at = string.Create(CultureInfo.InvariantCulture, $"{Point(code).Lat},{Point(code).Lng}");
            return Results.Redirect($"/www.google.com/maps/place/{at}/@{at},17z");
        });
        app.MapGet("/www.google.com/maps/{**place}", () => Results.Content("<html></html>", "text/html"));

        var maps = app.MapGroup("/maps.googleapis.com/maps/api");

        // No API key is checked here, whereas Google answers REQUEST_DENIED to a request without a
        // valid key.
        maps.MapGet("/place/autocomplete/json", (string? input) =>
        {
            if (string.IsNullOrWhiteSpace(input))
                return Results.Json(new { status = "ZERO_RESULTS", predictions = Array.Empty<object>() });
            var text = input.Trim();
            var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return Results.Json(new
            {
                status = "OK",
                predictions = new[]
                {
                    new
                    {
                        // Exactly one prediction comes back, the typed text itself, where Google
                        // returns several suggestions that can differ from the input.
                        place_id = PlaceId(text),
                        description = text,
                        structured_formatting = new { main_text = parts[0], secondary_text = string.Join(", ", parts.Skip(1)) }
                    }
                }
            });
        });

        maps.MapGet("/geocode/json", (string? address, string? place_id) =>
        {
            var text = !string.IsNullOrWhiteSpace(place_id) ? FromPlaceId(place_id) : address?.Trim();
            if (string.IsNullOrWhiteSpace(text))
                return Results.Json(new { status = "ZERO_RESULTS", results = Array.Empty<object>() });
            var (lat, lng) = Point(text);
            // The address's parts from the end: city, district, ward.
            var parts = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();
            string[] types = ["administrative_area_level_1", "administrative_area_level_2", "sublocality_level_1"];
            // At most three components are built, taken from the end of the text; Google also
            // returns country and street-level components, so a caller looking for those finds
            // none here.
            var components = parts.Take(3).Select((name, i) => new { long_name = name, short_name = name, types = new[] { types[i], "political" } });
            return Results.Json(new
            {
                status = "OK",
                results = new[]
                {
                    new
                    {
                        formatted_address = text,
                        place_id = PlaceId(text),
                        address_components = components,
                        geometry = new { location = new { lat, lng } }
                    }
                }
            });
        });

        maps.MapGet("/directions/json", (string? origin, string? destination) =>
        {
            if (string.IsNullOrWhiteSpace(origin) || string.IsNullOrWhiteSpace(destination))
                return Results.Json(new { status = "INVALID_REQUEST", routes = Array.Empty<object>() });
            var a = ParseOrLocate(origin);
            var b = ParseOrLocate(destination);
            var meters = (int)Math.Round(Haversine(a, b));
            var minutes = (int)Math.Ceiling(meters / 500.0); // 30 km/h
            return Results.Json(new
            {
                status = "OK",
                routes = new[]
                {
                    new
                    {
                        legs = new[]
                        {
                            new
                            {
                                distance = new { value = meters, text = (meters / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " km" },
                                duration = new { value = minutes * 60, text = minutes + " phút" }
                            }
                        }
                    }
                }
            });
        });
    }

    private static string PlaceId(string text) => "sp_" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string FromPlaceId(string placeId)
    {
        var b64 = (placeId.StartsWith("sp_") ? placeId[3..] : placeId).Replace('-', '+').Replace('_', '/');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch (FormatException) { return string.Empty; }
    }

    /// <summary>A point inside Vietnam (lat 8.6–23.3, lng 102.2–109.4) drawn from the address text.</summary>
    public static (double Lat, double Lng) Point(string address)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(address.Trim().ToLowerInvariant()));
        var x = BitConverter.ToUInt32(hash, 0) / (double)uint.MaxValue;
        var y = BitConverter.ToUInt32(hash, 4) / (double)uint.MaxValue;
        return (Math.Round(8.6 + x * 14.7, 6), Math.Round(102.2 + y * 7.2, 6));
    }

    private static (double Lat, double Lng) ParseOrLocate(string value)
    {
        var parts = value.Split(',');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
            return (lat, lng);
        return Point(value);
    }

    public static double Haversine((double Lat, double Lng) a, (double Lat, double Lng) b)
    {
        const double r = 6371000;
        double Rad(double d) => d * Math.PI / 180;
        var dLat = Rad(b.Lat - a.Lat);
        var dLng = Rad(b.Lng - a.Lng);
        var h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        return 2 * r * Math.Asin(Math.Sqrt(h));
    }
}

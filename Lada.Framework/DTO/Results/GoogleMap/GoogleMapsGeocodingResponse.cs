using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

/// <summary>
/// The part of the map service's geocoding answer the code reads.
/// </summary>
public class GoogleMapsGeocodingResponse
{
    [JsonProperty("status")]
    public string Status { get; set; } = "";

    [JsonProperty("results")]
    public GeocodingResult[] Results { get; set; } = Array.Empty<GeocodingResult>();
}

public class GeocodingResult
{
    [JsonProperty("formatted_address")]
    public string? FormattedAddress { get; set; }

    [JsonProperty("place_id")]
    public string? PlaceId { get; set; }

    [JsonProperty("geometry")]
    public GeocodingGeometry Geometry { get; set; } = new();
}

public class GeocodingGeometry
{
    [JsonProperty("location")]
    public GeocodingLocation Location { get; set; } = new();
}

public class GeocodingLocation
{
    [JsonProperty("lat")]
    public double Lat { get; set; }

    [JsonProperty("lng")]
    public double Lng { get; set; }
}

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

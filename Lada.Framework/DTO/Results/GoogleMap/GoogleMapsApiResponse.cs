using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

/// <summary>
/// The part of the map service's directions answer the code reads: each route's legs and their
/// distance.
/// </summary>
public class GoogleMapsApiResponse
{
    [JsonProperty("status")]
    public string Status { get; set; } = "";

    [JsonProperty("routes")]
    public DirectionsRoute[] Routes { get; set; } = Array.Empty<DirectionsRoute>();
}

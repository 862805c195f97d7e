/*
 * One geocoding match: its formatted address, its place id, and the geometry whose location gives
 * coordinates.
 */
using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

public class GeocodingResult
{
    [JsonProperty("formatted_address")]
    public string? FormattedAddress { get; set; }

    [JsonProperty("place_id")]
    public string? PlaceId { get; set; }

    [JsonProperty("geometry")]
    public GeocodingGeometry Geometry { get; set; } = new();
}

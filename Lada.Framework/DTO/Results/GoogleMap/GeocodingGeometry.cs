/*
 * Holds a geocoding result's location; when absent, coordinates stay zero.
 */
using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

public class GeocodingGeometry
{
    [JsonProperty("location")]
    public GeocodingLocation Location { get; set; } = new();
}

/*
 * A geocoded point's latitude and longitude, read from the JSON fields lat and lng.
 */
using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

public class GeocodingLocation
{
    [JsonProperty("lat")]
    public double Lat { get; set; }

    [JsonProperty("lng")]
    public double Lng { get; set; }
}

/*
 * Reads one directions leg's distance and duration from the map service's JSON.
 */
using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

public class DirectionsLeg
{
    [JsonProperty("distance")]
    public DirectionsValue Distance { get; set; } = new();

    [JsonProperty("duration")]
    public DirectionsValue Duration { get; set; } = new();
}

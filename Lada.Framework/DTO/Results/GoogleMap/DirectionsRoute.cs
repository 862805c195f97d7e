/*
 * Reads a route's legs; when the list is absent, it stays empty.
 */
using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

public class DirectionsRoute
{
    [JsonProperty("legs")]
    public DirectionsLeg[] Legs { get; set; } = Array.Empty<DirectionsLeg>();
}

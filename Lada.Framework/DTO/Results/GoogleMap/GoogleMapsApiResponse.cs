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

public class DirectionsRoute
{
    [JsonProperty("legs")]
    public DirectionsLeg[] Legs { get; set; } = Array.Empty<DirectionsLeg>();
}

public class DirectionsLeg
{
    [JsonProperty("distance")]
    public DirectionsValue Distance { get; set; } = new();

    [JsonProperty("duration")]
    public DirectionsValue Duration { get; set; } = new();
}

/// <summary>Value in metres (or seconds for a duration) and its display text.</summary>
public class DirectionsValue
{
    [JsonProperty("value")]
    public int Value { get; set; }

    [JsonProperty("text")]
    public string? Text { get; set; }
}

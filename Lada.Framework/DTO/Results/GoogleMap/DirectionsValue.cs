using Newtonsoft.Json;

namespace Lada.Framework.DTO.Results.GoogleMap;

/// <summary>Value in metres (or seconds for a duration) and its display text.</summary>
public class DirectionsValue
{
    [JsonProperty("value")]
    public int Value { get; set; }

    [JsonProperty("text")]
    public string? Text { get; set; }
}

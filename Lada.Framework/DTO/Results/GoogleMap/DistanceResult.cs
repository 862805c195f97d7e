namespace Lada.Framework.DTO.Results.GoogleMap;

/// <summary>
/// Road distance between two points: Distance in metres, DistaceText as the map service words it
/// ("12,3 km").
/// </summary>
public class DistanceResult : BaseResult
{
    public int Distance { get; set; }
    public string? DistaceText { get; set; }
}

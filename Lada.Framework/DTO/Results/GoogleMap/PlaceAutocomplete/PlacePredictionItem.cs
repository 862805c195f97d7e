/*
 * One address suggestion: its place id, its full description, and its main and secondary parts.
 */
namespace Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;

public class PlacePredictionItem
{
    public string PlaceId { get; set; } = "";
    public string Description { get; set; } = "";
    public string? MainText { get; set; }
    public string? SecondaryText { get; set; }
}

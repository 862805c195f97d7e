namespace Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;

/// <summary>
/// Address suggestions for a typed text; PlaceDetail turns a chosen PlaceId into location ids.
/// </summary>
public class PlaceAutocompleteResult : BaseResult
{
    public List<PlacePredictionItem> Predictions { get; set; } = new();
}

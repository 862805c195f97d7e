using Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Calls to the outside map service: address suggestions and road distances between wards.
/// </summary>
public interface IGoogleMapService
{
    /// <summary>
    /// Address suggestions for the typed text; sessionToken groups the calls of one typing session
    /// (empty for none). Suggestions are kept by PlaceId for the detail lookup.
    /// </summary>
    Task<PlaceAutocompleteResult> PlaceAutocomplete(string keyword, string apiKey, string sessionToken);

    /// <summary>
    /// Fills the road distance of a batch of EndPoints that have none yet (Distance 0).
    /// </summary>
    Task UpdateEndPointsDistance(string apiKey);
}

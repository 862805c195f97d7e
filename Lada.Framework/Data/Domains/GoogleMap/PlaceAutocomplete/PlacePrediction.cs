using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.GoogleMap.PlaceAutocomplete;

/// <summary>
/// A place suggested by the map service, kept by PlaceId so a later detail lookup can use the
/// location ids stored here instead of asking the service again. All three ids at 0 means not yet
/// mapped.
/// </summary>
public class PlacePrediction : BaseEntityWithKey<int>
{
    public string PlaceId { get; set; } = "";
    public string? Description { get; set; }
    public string? MainText { get; set; }
    public string? SecondaryText { get; set; }
    public int CityId { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }
}

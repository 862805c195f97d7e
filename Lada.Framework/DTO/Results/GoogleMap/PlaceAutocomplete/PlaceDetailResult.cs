namespace Lada.Framework.DTO.Results.GoogleMap.PlaceAutocomplete;

/// <summary>
/// A place resolved to the province, district and ward it lies in: names as found, and the
/// matching Location ids (0 when no location matched).
/// </summary>
public class PlaceDetailResult : BaseResult
{
    public string? City { get; set; }
    public int CityId { get; set; }
    public string? District { get; set; }
    public int DistrictId { get; set; }
    public string? Ward { get; set; }
    public int WardId { get; set; }
}

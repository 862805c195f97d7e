namespace Lada.Framework.DTO.Results.GoogleMap;

/// <summary>
/// Coordinates found for an address.
/// </summary>
public class LatLongResult : BaseResult
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
}

/*
 * Describes an address with optional latitude and longitude, an integer coordinate source, and
 * read-only ward and district ids.
 */
namespace Soldevel.BackEnd.Infrastructures.Helpers
{
    public interface IAddressCoord
    {
        double? Lat { get; set; }
        double? Long { get; set; }
        int CoordSource { get; set; }
        int WardId { get; }
        int DistrictId { get; }
    }
}

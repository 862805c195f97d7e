/*
 * Premise row for lists: code, status, owning agency, the city, district and ward ids each beside
 * a nullable name, address detail, coordinates, a map link and a total score.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Premises
{
    /// <summary>
    /// A premise row for lists, with its agency's and locations' names.
    /// </summary>
    public class PremiseItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public PremiseStatus Status { get; set; }
        public int AgencyId { get; set; }
        public string? AgencyName { get; set; }
        public int CityId { get; set; }
        public string? CityName { get; set; }
        public int DistrictId { get; set; }
        public string? DistrictName { get; set; }
        public int WardId { get; set; }
        public string? WardName { get; set; }
        public string AddressDetail { get; set; } = string.Empty;
        /// <summary>
        /// Coordinates are nullable, so a premise may have no location.
        /// </summary>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string? GoogleMapUrl { get; set; }
        /// <summary>
        /// TotalScore is a plain int here; nothing in this type adds option scores into it.
        /// </summary>
        public int TotalScore { get; set; }
        public string? Description { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        public string? CreatedByUserName { get; set; }
    }
}

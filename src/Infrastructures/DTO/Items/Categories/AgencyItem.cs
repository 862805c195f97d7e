/*
 * Agency record for category screens, with location names and ids, its parent, representative and
 * manager links, its status and type, and audit fields. The status name, the type name and both
 * time displays are computed on every read from the stored values.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class AgencyItem
    {
        public int Id { get; set; }

        /// <summary>
        /// Only checked when the object goes through DataAnnotations validation; simply assigning a
        /// longer string is not blocked.
        /// </summary>
        [MaxLength(16)]
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? City { get; set; }
        public int CityId { get; set; }
        public string? District { get; set; }
        public int DistrictId { get; set; }
        public string? Ward { get; set; }
        public int WardId { get; set; }
        public string? Address { get; set; }
        public int ParentId { get; set; }
        public int RepresentativeId { get; set; }
        public int ManagerId { get; set; }
        public string? ManagerName { get; set; }
        public AgencyStatus Status { get; set; }
        /// <summary>
        /// Read-only text taken from Status through EnumHelper.GetDescription.
        /// </summary>
        public string StatusName { get => EnumHelper.GetDescription(Status); }
        public AgencyType AgencyType { get; set; }
        public string AgencyTypeName => EnumHelper.GetDescription(AgencyType);
        public int DisplayOrder { get; set; }
        public string? CreatedBy { get; set; }
        public string? UpdatedBy { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        /// <summary>
        /// Formats as day/month/year hour:minute in 24-hour time, using the value's own offset, and
        /// gives an empty string when CreatedTime is null. With no format provider the current
        /// culture is used, so "/" becomes that culture's date separator.
        /// </summary>
        public string CreatedTimeDisplay => CreatedTime.HasValue ? CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : "";
        public DateTimeOffset? UpdatedTime { get; set; }
        /// <summary>
        /// Follows the same format and the same empty-string rule as CreatedTimeDisplay.
        /// </summary>
        public string UpdatedTimeDisplay => UpdatedTime.HasValue ? UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : "";
    }
}

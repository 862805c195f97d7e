/*
 * Flattens one agency profile into a search-result row with agency identity and type, deleted and
 * status flags, publish state, city and region, main phone, version and audit data, and a list of
 * missing items. The name and slug strings start empty, while CityName, RegionName, PhoneMain and
 * UpdatedByUserName have no initializer and stay null until set.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    public class AgencyProfileSearchItem
    {
        public int AgencyId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string AgencyName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;

        public int ProfileId { get; set; }

        public AgencyType AgencyType { get; set; }
        public string AgencyTypeName { get; set; } = string.Empty;

        public AgencyStatus AgencyStatus { get; set; }
        public bool AgencyDeleted { get; set; }

        public AgencyPublishStatus PublishStatus { get; set; }
        public string PublishStatusName { get; set; } = string.Empty;

        public bool IsHub { get; set; }

        public int CityId { get; set; }
        public string CityName { get; set; }

        public int? RegionId { get; set; }
        public string RegionName { get; set; } 

        public string PhoneMain { get; set; }

        public int VersionNo { get; set; }
        public DateTimeOffset? UpdatedTime { get; set; }
        public string UpdatedByUserName { get; set; }

        public DateTimeOffset? PublishedAt { get; set; }

        public DateTimeOffset? ContentUpdatedAt { get; set; }
        public int? CallClicks30d { get; set; }

        /// <summary>
        /// Missing starts as an empty list, so a row with nothing missing serializes as an empty
        /// array rather than null.
        /// </summary>
        public List<string> Missing { get; set; } = new();
    }
}

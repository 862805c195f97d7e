/*
 * Carries the full view of one agency's public profile as a single object. It covers profile
 * identity and publish state, pause and closure details, location, contact channels, content text,
 * version and audit data, and a coverage count. It also nests the agency's core record and its
 * collections of weekly hours, dated exceptions, routes, staff, media, a publish check,
 * permissions and pending change requests. In AgencyProfileDetailItem every non-nullable string
 * starts empty and every nested object and list starts new, so a fresh instance can be serialized
 * or iterated without null checks. The smaller classes below are the element types it nests.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    public class AgencyProfileDetailItem
    {
        /// <summary>
        /// AgencyId and ProfileId are separate keys, and the nested Agency object carries its own
        /// Id as well.
        /// </summary>
        public int AgencyId { get; set; }

        public int ProfileId { get; set; }

        public string Slug { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public bool IsHub { get; set; }
        /// <summary>
        /// PublishStatus and PublishStatusName are independent auto-properties, so setting the enum
        /// does not update the text; whoever fills one has to fill the other.
        /// </summary>
        public AgencyPublishStatus PublishStatus { get; set; }
        public string PublishStatusName { get; set; } = string.Empty;

        /// <summary>
        /// PausedMessage, ClosedAt and RedirectToAgencyId stay null unless assigned, and nothing in
        /// this class ties them to PublishStatus.
        /// </summary>
        public string? PausedMessage { get; set; }
        public DateTimeOffset? ClosedAt { get; set; }
        public int? RedirectToAgencyId { get; set; }
        
        /// <summary>
        /// The coordinates are nullable decimals, so an agency with no location keeps both null;
        /// OrderAddressItem uses nullable doubles instead.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string? GooglePlaceId { get; set; }

        public string? PhoneMain { get; set; }
        public string? PhoneAds { get; set; }
        public string? ZaloOaUrl { get; set; }
        public string? FacebookUrl { get; set; }
        public string? GbpUrl { get; set; }
        public string? Email { get; set; }

        public string? Intro { get; set; }
        /// <summary>
        /// The Json-suffixed properties hold raw JSON text that this class neither parses nor
        /// checks, so consumers must deserialize it themselves.
        /// </summary>
        public string? FaqJson { get; set; }
        public string? AcceptsGoodsJson { get; set; }
        public string? PriceHintJson { get; set; }
        public string? CapabilitiesJson { get; set; }
        public string? ServiceAreaNote { get; set; }
        public string? MetaTitle { get; set; }
        public string? MetaDescription { get; set; }

        public int? OgMediaId { get; set; }

        public DateTimeOffset? PublishedAt { get; set; }
        public DateTimeOffset? ContentUpdatedAt { get; set; }

        public int VersionNo { get; set; }
        public DateTimeOffset? UpdatedTime { get; set; }
        public string? UpdatedByUserName { get; set; }

        /// <summary>
        /// This is a plain number set by the builder, not computed from any collection in this
        /// class.
        /// </summary>
        public int CoverageWardCount { get; set; }

        public AgencyCoreItem Agency { get; set; } = new();
        public List<AgencyHourItem> Hours { get; set; } = new();
        public List<AgencyHourExceptionItem> Exceptions { get; set; } = new();
        public List<AgencyRouteItem> Routes { get; set; } = new();
        public List<AgencyStaffItem> Staff { get; set; } = new(); 
        public List<AgencyMediaItem> Media { get; set; } = new();

        public AgencyPublishCheckItem PublishCheck { get; set; } = new();
        public AgencyProfilePermissions Permissions { get; set; } = new();

        public List<AgencyPendingChangeRequestItem> PendingChangeRequests { get; set; } = new();
    }

    public class AgencyCoreItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        public AgencyType AgencyType { get; set; }
        public string AgencyTypeName { get; set; } = string.Empty;

        public AgencyStatus Status { get; set; }
        public string StatusName { get; set; } = string.Empty;

        public int ParentId { get; set; }
        public string? ParentName { get; set; }

        /// <summary>
        /// Address has no initializer, unlike Code and Name, so it is null until assigned.
        /// </summary>
        public string Address { get; set; }
        public int CityId { get; set; }
        public string? CityName { get; set; }
        public int WardId { get; set; }
        public string? WardName { get; set; }
        public LocationLevelType AddressLevelType { get; set; }
        public bool IsTwoLevelAddress { get; set; }

        public int ManagerId { get; set; }
        public string? ManagerName { get; set; }
    }

    public class AgencyHourItem
    {
        public int Id { get; set; }
        /// <summary>
        /// DayOfWeek is a plain int rather than System.DayOfWeek, and no range is enforced here.
        /// </summary>
        public int DayOfWeek { get; set; }
        public TimeSpan? OpenTime { get; set; }
        public TimeSpan? CloseTime { get; set; }
        public TimeSpan? CutoffTime { get; set; }
        public bool IsClosed { get; set; }
    }

    public class AgencyHourExceptionItem
    {
        public int Id { get; set; }
        /// <summary>
        /// Date is a DateTime rather than a DateTimeOffset like the profile timestamps, so it
        /// carries no offset.
        /// </summary>
        public DateTime Date { get; set; }
        public bool IsClosed { get; set; }
        public TimeSpan? OpenTime { get; set; }
        public TimeSpan? CloseTime { get; set; }
        public string? Note { get; set; }
    }

    public class AgencyRouteItem
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? Slug { get; set; }
        public AgencyRouteRole Role { get; set; }
        public string RoleName { get; set; } = string.Empty;
        public string? ScheduleNote { get; set; }
        public int SortOrder { get; set; }
    }

    public class AgencyStaffItem
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string RoleTitle { get; set; } = string.Empty;
        public int? PhotoMediaId { get; set; }
        public bool ShowOnWeb { get; set; }
        public int SortOrder { get; set; }
    }
}

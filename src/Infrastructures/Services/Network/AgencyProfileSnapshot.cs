/*
 * Holds a copy of an agency's profile at one version number. AgencyProfileSnapshot carries the
 * agency id and one profile object, plus lists of weekly hours, dated hour exceptions, routes,
 * media and staff. These classes only hold data and have no behavior. Lists start empty and
 * non-nullable strings start as empty strings, so a freshly created snapshot has no null
 * collections or null required text.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed class AgencyProfileSnapshot
{
    public int AgencyId { get; set; }
    public int VersionNo { get; set; }
    /// <summary>
    /// Profile starts as an empty object rather than null, so its fields can be read without a null
    /// check.
    /// </summary>
    public AgencyProfileSnapshotProfile Profile { get; set; } = new();
    /// <summary>
    /// Hours holds rows keyed by an int DayOfWeek, while HourExceptions holds rows keyed by a
    /// calendar Date. Both lists start empty.
    /// </summary>
    public List<AgencyProfileSnapshotHour> Hours { get; set; } = [];
    public List<AgencyProfileSnapshotHourException> HourExceptions { get; set; } = [];
    public List<AgencyProfileSnapshotRoute> Routes { get; set; } = [];
    public List<AgencyProfileSnapshotMedia> Media { get; set; } = [];
    public List<AgencyProfileSnapshotStaff> Staff { get; set; } = [];
}

public sealed class AgencyProfileSnapshotProfile
{
    public bool IsHub { get; set; }
    public AgencyPublishStatus PublishStatus { get; set; }
    public string? PausedMessage { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public int? RedirectToAgencyId { get; set; }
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
    /// The properties ending in Json keep their content as raw strings. Nothing in these classes
    /// parses or checks them.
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
    /// <summary>
    /// Slug and DisplayName default to empty strings, unlike the nullable optional text fields
    /// above.
    /// </summary>
    public string Slug { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public sealed class AgencyProfileSnapshotHour
{
    public int DayOfWeek { get; set; }
    /// <summary>
    /// Open, close and cutoff times are nullable, so a row can mark IsClosed without carrying any
    /// times.
    /// </summary>
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }
    public TimeSpan? CutoffTime { get; set; }
    public bool IsClosed { get; set; }
}

public sealed class AgencyProfileSnapshotHourException
{
    /// <summary>
    /// Date is a DateTime, whereas ClosedAt, PublishedAt and ContentUpdatedAt on the profile use
    /// DateTimeOffset.
    /// </summary>
    public DateTime Date { get; set; }
    public bool IsClosed { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }
    public string? Note { get; set; }
}

public sealed class AgencyProfileSnapshotRoute
{
    public int ProductId { get; set; }
    public AgencyRouteRole Role { get; set; }
    public string? ScheduleNote { get; set; }
    /// <summary>
    /// Routes, media and staff each keep their own int SortOrder, so the stored order travels with
    /// every item.
    /// </summary>
    public int SortOrder { get; set; }
}

public sealed class AgencyProfileSnapshotMedia
{
    public int Id { get; set; }
    public AgencyMediaRole Role { get; set; }
    public string? Caption { get; set; }
    public int SortOrder { get; set; }
    public bool IsRealPhoto { get; set; }
    public bool IsApproved { get; set; }
    public string Url { get; set; } = string.Empty;
    public string AltText { get; set; } = string.Empty;
}

public sealed class AgencyProfileSnapshotStaff
{
    public int? PhotoMediaId { get; set; }
    public bool ShowOnWeb { get; set; }
    public int SortOrder { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string RoleTitle { get; set; } = string.Empty;
}

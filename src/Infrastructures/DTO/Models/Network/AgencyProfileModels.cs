using Lada.Framework.Data.Domains.Network;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

public class AgencyProfileUpdateModel
{
    /// <summary>
    /// Group edit endpoint binds this from the route (`{id}` in
    /// api/agencies/{id}/profile/groups/{group}). Carried on the body too so existing JSON
    /// payloads that include `agencyId` continue to work.
    /// </summary>
    public int AgencyId { get; set; }

    public string? DisplayName { get; set; }
    public bool IsHub { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? GooglePlaceId { get; set; }
    public string? PhoneMain { get; set; }
    public string? PhoneAds { get; set; }
    public string? ZaloOaUrl { get; set; }
    public string? FacebookUrl { get; set; }
    public string? GbpUrl { get; set; }
    public string? Email { get; set; }
    public string? PausedMessage { get; set; }
    public string? Intro { get; set; }
    public string? FaqJson { get; set; }
    public string? AcceptsGoodsJson { get; set; }
    public string? PriceHintJson { get; set; }
    public string? CapabilitiesJson { get; set; }
    public string? ServiceAreaNote { get; set; }
    public string? MetaTitle { get; set; }
    public string? MetaDescription { get; set; }
    public int? OgMediaId { get; set; }
    /// <summary>
    /// Lists which field groups this update touches, so fields outside these groups in the same
    /// body can be left out.
    /// </summary>
    public List<AgencyFieldGroup> Groups { get; set; } = new();
    /// <summary>
    /// Optimistic concurrency token: the profile version the client last saw. Required here,
    /// whereas most other profile commands take it as nullable.
    /// </summary>
    public int ExpectedVersion { get; set; }
    public string? ChangeNote { get; set; }
}

public class AgencyProfileSetStatusModel
{
    public int AgencyId { get; set; }
    public AgencyPublishStatus TargetStatus { get; set; }
    /// <summary>
    /// Only meaningful for a target status that redirects; ConfirmRedirectToIndex is an explicit
    /// opt-in to send visitors to the index.
    /// </summary>
    public int? RedirectToAgencyId { get; set; }
    public bool ConfirmRedirectToIndex { get; set; }
    public int? ExpectedVersion { get; set; }
    public string? ChangeNote { get; set; }
}

public class AgencyProfileReopenModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    public string? ChangeNote { get; set; }
}

public class AgencyHoursUpsertModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    public List<AgencyHourModel> Days { get; set; } = new();
}

public class AgencyHourModel
{
    /// <summary>
    /// Plain int day index with no range check in this model; validation of duplicates or gaps
    /// belongs to the handler.
    /// </summary>
    public int DayOfWeek { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }
    /// <summary>
    /// Last intake time of the day, kept apart from CloseTime.
    /// </summary>
    public TimeSpan? CutoffTime { get; set; }
    public bool IsClosed { get; set; }
}

public class AgencyHourExceptionUpsertModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    public DateTime Date { get; set; }
    public bool IsClosed { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// When true this request deletes the exception for Date, and the hour fields are ignored.
    /// </summary>
    public bool Remove { get; set; }
}

public class AgencyRoutesSetModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    public List<AgencyRouteModel> Routes { get; set; } = new();
}

public class AgencyRouteModel
{
    public int ProductId { get; set; }
    public AgencyRouteRole Role { get; set; }
    public string? ScheduleNote { get; set; }
    public int SortOrder { get; set; }
}

public class AgencyStaffUpsertModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    public int Id { get; set; }
    public string? FullName { get; set; }
    public string? RoleTitle { get; set; }
    public int? PhotoMediaId { get; set; }
    public bool ShowOnWeb { get; set; }
    public int SortOrder { get; set; }
}

public class AgencyStaffReorderModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    /// <summary>
    /// The full desired order of staff ids; a position in this list becomes that row's sort order.
    /// </summary>
    public List<int> Ids { get; set; } = new();
}

public class AgencyStaffDeleteModel
{
    public int AgencyId { get; set; }
    public int Id { get; set; }
    public int? ExpectedVersion { get; set; }
}

/// <summary>
/// Metadata payload for a single media upload. Actual file lives in `Media`;
/// this model carries the AgencyMedia row attributes.
/// </summary>
public class AgencyMediaUploadModel
{
    public int AgencyId { get; set; }
    /// <summary>
    /// Defaults to Other so an upload sent without a role still gets a valid value.
    /// </summary>
    public AgencyMediaRole Role { get; set; } = AgencyMediaRole.Other;
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    /// <summary>S2.17a — Fanpage curator marks user uploads "real photo" for trust.</summary>
    public bool IsRealPhoto { get; set; }
    /// <summary>S2.17a — Approval flag for curated galleries; null = downstream rule decides.</summary>
    public bool? IsApproved { get; set; }
    public int? SortOrder { get; set; }
    public int? ExpectedVersion { get; set; }
    /// <summary>
    /// Nullable so the metadata can bind even when the multipart request has no file part.
    /// </summary>
    public IFormFile? File { get; set; }
}

public class AgencyMediaUpdateModel
{
    /// <summary>
    /// Bound from the route (api/agencies/{id}/profile/media/{mediaId}). May also come
    /// from the body when an older client sends it inline.
    /// </summary>
    public int AgencyId { get; set; }
    public int Id { get; set; }
    public AgencyMediaRole Role { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public bool IsRealPhoto { get; set; }
    public int? ExpectedVersion { get; set; }
    /// <summary>
    /// Non-nullable here, unlike the upload model, so an update always sends a sort order.
    /// </summary>
    public int SortOrder { get; set; }
}

public class AgencyMediaDeleteModel
{
    public int AgencyId { get; set; }
    public int Id { get; set; }
    public int? ExpectedVersion { get; set; }
}

public class AgencyMediaReorderModel
{
    public int AgencyId { get; set; }
    public int? ExpectedVersion { get; set; }
    public AgencyMediaRole Role { get; set; } = AgencyMediaRole.Other;
    /// <summary>
    /// Reorders only the media of the given Role; Ids lists that role's items in their new order.
    /// </summary>
    public List<int> Ids { get; set; } = new();
}

public class AgencyMediaApproveModel
{
    public int AgencyId { get; set; }
    public int Id { get; set; }
    /// <summary>
    /// Defaults to true, so an approve call with no flag approves; send false to unapprove.
    /// </summary>
    public bool IsApproved { get; set; } = true;
    public int? ExpectedVersion { get; set; }
}

public class AgencyProfileChangeSlugModel
{
    public int AgencyId { get; set; }
    public string? NewSlug { get; set; }
    public int? ExpectedVersion { get; set; }
    public string? ChangeNote { get; set; }
}

public class AgencyProfileRestoreModel
{
    public int AgencyId { get; set; }
    /// <summary>
    /// The stored version whose snapshot is copied back; ExpectedVersion still guards against
    /// concurrent edits.
    /// </summary>
    public int VersionNo { get; set; }
    public int? ExpectedVersion { get; set; }
    public string? ChangeNote { get; set; }
}

// ------------- Change requests (Vendor create / Fanpage curate) -------------

public class AgencyChangeRequestCreateModel
{
    public int AgencyId { get; set; }
    /// <summary>
    /// Selects which of the optional proposal fields below are read; the others may be left null.
    /// </summary>
    public AgencyFieldGroup FieldGroup { get; set; }
    public string? RequestNote { get; set; }

    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string? GooglePlaceId { get; set; }
    public string? Intro { get; set; }
    public string? FaqJson { get; set; }
    public string? ServiceAreaNote { get; set; }
    public List<AgencyRouteModel>? Routes { get; set; }
    /// <summary>
    /// S2.18 — Single staff proposal. Action drives the post-approval
    /// transform: Upsert replaces the matching row (or creates one when
    /// Id == 0); Delete soft-deletes the row identified by Id.
    /// </summary>
    public AgencyStaffProposalModel? Staff { get; set; }
}

public class AgencyStaffProposalModel
{
    public int Id { get; set; }
    /// <summary>
    /// Defaults to Upsert, so a proposal without an action updates or creates instead of deleting.
    /// </summary>
    public AgencyStaffProposalAction Action { get; set; } = AgencyStaffProposalAction.Upsert;
    public string? FullName { get; set; }
    public string? RoleTitle { get; set; }
    public int? PhotoMediaId { get; set; }
    public bool ShowOnWeb { get; set; }
    public int SortOrder { get; set; }
}

public class AgencyChangeRequestApproveModel
{
    public int Id { get; set; }
    public int? ExpectedVersion { get; set; }
    public string? ReviewNote { get; set; }
}

public class AgencyChangeRequestRejectModel
{
    public int Id { get; set; }
    public string? ReviewNote { get; set; }
}

// ------------- Bulk + web reporting -------------

/// <summary>
/// Bulk holiday-exception payload. Optionally restrict to an explicit AgencyIds
/// list — when null/empty the handler operates on every active agency in the
/// caller's portal scope (Index Admin or Fanpage).
/// </summary>
public class AgencyHourExceptionBulkModel
{
    public List<int> AgencyIds { get; set; } = new();
    public DateTime DateFrom { get; set; }
    /// <summary>
    /// Null means a single-day range starting at DateFrom.
    /// </summary>
    public DateTime? DateTo { get; set; }
    public bool IsClosed { get; set; }
    public TimeSpan? OpenTime { get; set; }
    public TimeSpan? CloseTime { get; set; }
    public string? Note { get; set; }
    /// <summary>When true drops the matching exception rows in the range.</summary>
    public bool Remove { get; set; }
}

public class AgencyWebReportQuery
{
    /// <summary>"yyyy-MM-01" month anchor. Defaults to the current month.</summary>
    public string? Month { get; set; }
    /// <summary>Restrict rollup to one agency. Null = portal-wide.</summary>
    public int? AgencyId { get; set; }
    /// <summary>Restrict to an Index Admin region (Masters.WardRegion.Id).</summary>
    public int? RegionId { get; set; }
}

public class AgencyProfileActor
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
}

public class AgencyProfileCreateModel
{
    public int AgencyId { get; set; }
    public string? DisplayName { get; set; }
}

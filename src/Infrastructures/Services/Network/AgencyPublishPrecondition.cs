/*
 * Decides whether an agency profile may be published. An AgencyPublishContext carries the profile
 * and its related data. An IAgencyPublishPrecondition evaluates that context and appends issues to
 * a shared AgencyPublishCheck. Blocking issues stop publishing and non-blocking ones are warnings,
 * and the check's summaries are recomputed from the issue list on every read.
 * AgencyCorePublishPreconditions runs every rule without stopping early, so one call reports all
 * problems together.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed class AgencyPublishContext
{
    /// <summary>
    /// Only Profile must be set at construction. The core rules treat a null Agency as a failure.
    /// </summary>
    public required AgencyProfile Profile { get; init; }
    public Agency? Agency { get; init; }

    public Location? City { get; init; }

    public Location? Ward { get; init; }

    /// <summary>
    /// These are counts rather than lists, and the core rules only compare them against 1.
    /// </summary>
    public int CoverageWardCount { get; init; }
    public int RouteCount { get; init; }
    public IReadOnlyList<AgencyHour> Hours { get; init; } = [];
    /// <summary>
    /// An empty prefix list lets any valid +84 number pass the prefix rule.
    /// </summary>
    public IReadOnlyList<string> AllowedPhonePrefixes { get; init; } = [];
    public IReadOnlyList<AgencyMedia> Media { get; init; } = [];
    public AgencyIntroCorpus IntroCorpus { get; init; } = AgencyIntroCorpus.Empty;
}

public sealed class AgencyPublishIssue
{
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Blocking { get; set; }
    public string? Field { get; set; }
    /// <summary>
    /// These extra details are only filled through Add, since Block and Warn leave them null.
    /// </summary>
    public string? Position { get; set; }
    public string? Rule { get; set; }
    public int? RelatedAgencyId { get; set; }
}

public sealed class AgencyPublishCheck
{
    public List<AgencyPublishIssue> Issues { get; set; } = [];

    /// <summary>
    /// Codes are deduplicated here, while Issues keeps every entry with its own message.
    /// </summary>
    public List<string> Missing => Issues.Where(i => i.Blocking).Select(i => i.Code).Distinct().ToList();
    public List<string> Warnings => Issues.Where(i => !i.Blocking).Select(i => i.Code).Distinct().ToList();
    /// <summary>
    /// This is true for an empty list, and warnings alone never prevent publishing.
    /// </summary>
    public bool CanPublish => Issues.All(i => !i.Blocking);

    public void Block(string code, string message) => Issues.Add(new() { Code = code, Message = message, Blocking = true });
    public void Warn(string code, string message) => Issues.Add(new() { Code = code, Message = message, Blocking = false });
    public void Add(AgencyPublishIssue issue) => Issues.Add(issue);
}

public interface IAgencyPublishPrecondition
{
    /// <summary>
    /// Implementations add to the check instead of returning a result, so several preconditions can
    /// write into one check object.
    /// </summary>
    Task EvaluateAsync(AgencyPublishContext context, AgencyPublishCheck check);
}

public sealed class AgencyCorePublishPreconditions : IAgencyPublishPrecondition
{
    public const int MinOpenDays = 5;

    public const int MetaTitleSoftMax = 70;
    public const int MetaDescriptionSoftMax = 160;

    public Task EvaluateAsync(AgencyPublishContext context, AgencyPublishCheck check)
    {
        var profile = context.Profile;
        var agency = context.Agency;

        // A null agency is blocked here. The next two agency rules require a non-null agency, so a
        // missing agency yields only this issue.
        if (agency is null || agency.Status != AgencyStatus.Active)
        {
            check.Block("AgencyStatus", "Bưu cục không còn hoạt động trong Quản lý chi nhánh.");
        }

        if (agency is not null && agency.AgencyType is not (AgencyType.Owned or AgencyType.Franchise))
        {
            check.Block("AgencyType", "Chỉ chi nhánh ORBIS hoặc chi nhánh nhượng quyền mới có trang bưu cục.");
        }

        if (agency is not null && !IsTwoLevelAddress(context))
        {
            check.Block("ADDRESS_NOT_TWO_LEVEL", "Địa chỉ bưu cục chưa theo đơn vị hành chính mới (tỉnh → xã). Nhập lại địa chỉ ở Quản lý chi nhánh.");
        }

        var nameErr = AgencyProfileNaming.ValidateDisplayName(profile.DisplayName);
        if (nameErr is not null)
        {
            check.Block("DisplayName", nameErr);
        }

        // Null or out-of-range values block. The bounds are inclusive, so a latitude of exactly 8
        // passes.
        if (profile.Latitude is null or < AgencyProfileValidation.MinLatitude or > AgencyProfileValidation.MaxLatitude)
        {
            check.Block("Latitude", "Thiếu vĩ độ hoặc vĩ độ nằm ngoài Việt Nam (8–24).");
        }

        if (profile.Longitude is null or < AgencyProfileValidation.MinLongitude or > AgencyProfileValidation.MaxLongitude)
        {
            check.Block("Longitude", "Thiếu kinh độ hoặc kinh độ nằm ngoài Việt Nam (102–110).");
        }

        // PhoneMain must already be in +84 form, so a raw "0901…" value fails here instead of
        // being normalized.
        if (!AgencyProfileValidation.IsE164Vn(profile.PhoneMain))
        {
            check.Block("PhoneMain", "Thiếu số điện thoại chính hoặc số không đúng định dạng +84…");
        }
        else if (!AgencyProfileValidation.MatchesAllowedPrefix(profile.PhoneMain, context.AllowedPhonePrefixes))
        {
            check.Block("PhoneMain", "Đầu số điện thoại chính không nằm trong danh sách được phép.");
        }

        // Counts distinct weekdays that are not closed and have both times set, so two Monday rows
        // count once. For example, four such weekdays produce "hiện có 4" and block.
        int openDays = context.Hours.Where(h => h is { IsClosed: false, OpenTime: not null, CloseTime: not null })
            .Select(h => h.DayOfWeek).Distinct().Count();
        if (openDays < MinOpenDays)
        {
            check.Block("Hours", $"Cần giờ làm việc cho ít nhất {MinOpenDays} ngày trong tuần (hiện có {openDays}).");
        }

        if (context.CoverageWardCount < 1)
        {
            check.Block("ServiceArea", "Bưu cục chưa có xã nào trong vùng phủ. Cập nhật ở mục Vùng phủ.");
        }

        if (context.RouteCount < 1)
        {
            check.Warn("Routes", "Bưu cục chưa gắn trang tuyến nào — widget \"Bưu cục gần bạn\" sẽ không hiện bưu cục này.");
        }

        // The SEO length limits are soft and only add warnings.
        if ((profile.MetaTitle?.Length ?? 0) > MetaTitleSoftMax)
        {
            check.Warn("MetaTitle", $"Tiêu đề SEO dài hơn {MetaTitleSoftMax} ký tự.");
        }

        if ((profile.MetaDescription?.Length ?? 0) > MetaDescriptionSoftMax)
        {
            check.Warn("MetaDescription", $"Mô tả SEO dài hơn {MetaDescriptionSoftMax} ký tự — Google thường cắt bớt.");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true only when three things hold. The city is a non-deleted level-1 two-level
    /// location whose Id matches the agency's CityId. The ward is a non-deleted level-3 two-level
    /// location whose Id matches WardId. The ward's ParentId is that city.
    /// </summary>
    public static bool IsTwoLevelAddress(AgencyPublishContext context)
    {
        return context.Agency is not null
               && context.City is { IsDeleted: false, Level: 1, LevelType: LocationLevelType.TwoLevel, Id: var cid } && cid == context.Agency.CityId
               && context.Ward is { IsDeleted: false, Level: 3, LevelType: LocationLevelType.TwoLevel, Id: var wid } && wid == context.Agency.WardId
               && context.Ward.ParentId == cid;
    }
}

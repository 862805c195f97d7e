/*
 * Backs the internal price tables with lookups (a suggested version code, the franchise agencies
 * to pick a scope from), an Excel export of one version, a daily reminder for approved versions
 * about to take effect, resolution of which approved version applies to an agency on a date, and
 * upkeep of a version's agency scope rows. The reminder, resolution and visibility paths share one
 * flow: they load versions, turn them into per-version infos carrying their scoped agency IDs
 * through LoadInfosAsync, and let InternalPriceResolver choose among those infos.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Service bảng giá nội bộ — soạn/duyệt/hủy + quét & tải list giá + trích bản phù hợp (trong thời hạn,
/// có phạm vi, eff mới nhất).
/// </summary>
public partial class InternalPriceService : IInternalPriceService
{
    /// <summary>Gợi mã bản nháp hợp lệ (bám mẫu mã trong cấu hình).</summary>
    public async Task<InternalPriceResult<string>> SuggestVersionCodeAsync(
        InternalPriceTableKind kind, DateTime? date, InternalPriceActor actor)
    {
        // Access is checked before the kind is validated, so a caller without manage rights gets
        // Forbidden even when the kind is invalid.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanManage)
            return InternalPriceResult<string>.Forbidden("Cần quyền soạn bảng giá nội bộ.");
        if (!Enum.IsDefined(kind))
            return InternalPriceResult<string>.Fail("Bảng giá không hợp lệ.");
        // Every version code is loaded, whatever its kind or status, and passed with the
        // configured pattern to SuggestVersionCode; a missing date falls back to Today, cut to
        // midnight.
        var codes = await _versionRepo.Query()
            .Select(v => v.VersionCode)
            .ToListAsync();
        var pattern = await VersionCodePatternAsync();
        return InternalPriceResult<string>.Ok(
            InternalPriceRules.SuggestVersionCode(pattern, kind, (date ?? Today).Date, codes));
    }

    /// <summary>NPP để chọn phạm vi (bản nháp).</summary>
    public async Task<InternalPriceResult<List<InternalPriceAgencyOption>>> GetFranchiseAgenciesAsync(
        InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // This lookup requires CanSeeAll, not the CanManage flag that code suggestion checks.
        if (!access.CanSeeAll)
            return InternalPriceResult<List<InternalPriceAgencyOption>>.Forbidden(
                "Bạn không có quyền với bảng giá nội bộ này.");
        var agencies = await _agencyRepo.Query()
            .Where(a => a.AgencyType == AgencyType.Franchise)
            .OrderBy(a => a.Name)
            .ToListAsync();
        return InternalPriceResult<List<InternalPriceAgencyOption>>.Ok(agencies.Select(ToAgencyOption).ToList());
    }

    private async Task<(int CustomerId, InternalPriceFrameResult Frame)> LoadListedFrameAsync(
        InternalPriceTableKind kind)
    {
        // A non-positive customer ID means no default customer, giving CustomerId 0, an empty
        // frame and a single message.
        var customerId = await DefaultCustomerResolver.ResolveDefaultCustomerIdAsync(_customerRepo);
        if (customerId <= 0)
            return (0, new InternalPriceFrameResult(Array.Empty<InternalPriceFrameEntry>(),
                new[] { "Chưa khai khách mặc định — không có bảng niêm yết." }));
        // Only the default customer's prices with no goods category are used, while routes are
        // loaded unfiltered.
        var prices = await _priceRepo.Query()
            .Where(p => p.CustomerId == customerId && p.GoodsCategoryId == null)
            .ToListAsync();
        var routes = await _routeRepo.Query().ToListAsync();
        return (customerId, InternalPriceFrame.Build(kind, prices, routes));
    }

    /// <summary>Xuất bảng giá nội bộ ra Excel.</summary>
    public async Task<InternalPriceFileResult> ExportVersionAsync(int id, InternalPriceActor actor)
    {
        // GetVersionAsync does the access and existence checks, and its Forbidden and NotFound
        // flags are copied into the file result.
        var detail = await GetVersionAsync(id, actor);
        if (detail.Result != Lada.Framework.DTO.Result.Success || detail.Data == null)
            return new InternalPriceFileResult
            {
                Result = Lada.Framework.DTO.Result.Fail,
                Message = detail.Message,
                IsForbidden = detail.IsForbidden,
                IsNotFound = detail.IsNotFound
            };
        var access = await GetAccessAsync(actor.UserId);
        var version = await _versionRepo.Query().FirstAsync(v => v.Id == id);
        // Cancellation is checked after the detail lookup, so not-found and forbidden outcomes
        // take precedence over this message.
        if (version.Status == InternalPriceVersionStatus.Cancelled)
            return new InternalPriceFileResult { Result = Lada.Framework.DTO.Result.Fail, Message = "Bản đã huỷ — không tải Excel." };
        var cells = await _cellRepo.Query().Where(c => c.VersionId == id).ToListAsync();
        var display = detail.Data.Version;
        var ctx = new InternalPriceExportContext(
            version, display.ScopeLabel, display.DisplayStatusName, cells, _clock(), access.CanSeeAll);
        return new InternalPriceFileResult
        {
            Result = Lada.Framework.DTO.Result.Success,
            Content = InternalPriceExcelBuilder.Build(ctx),
            FileName = $"{version.VersionCode}.xlsx"
        };
    }

    /// <summary>Gửi nhắc bảng giá nội bộ sắp áp dụng (job hàng ngày). Trả số nhóm đã nhắc.</summary>
    public async Task<int> SendEffectiveSoonRemindersAsync(DateTime today)
    {
        if (_notifier == null)
            return 0;
        // A missing, blank, non-numeric, zero or negative setting falls back to 3 days; for
        // example " 5 " gives 5 and "0" gives 3.
        var days = int.TryParse(((await _appConfig.GetConfigValueAsync(ReminderDaysKey)) ?? string.Empty).Trim(), out var d) && d > 0
            ? d
            : 3;
        // Only versions whose EffectiveFrom equals this exact date match, e.g. today the 10th with
        // 3 days targets the 13th at midnight.
        var target = today.Date.AddDays(days);
        var upcoming = await _versionRepo.Query()
            .Where(v => v.Status == InternalPriceVersionStatus.Approved && v.EffectiveFrom == target)
            .ToListAsync();
        var sent = 0;
        foreach (var version in upcoming)
        {
            // Each version is handled on its own: a failure is logged and the loop moves on,
            // adding nothing to sent.
            try
            {
                var agencyIds = await AffectedAgencyIdsAsync(version);
                // The total adds up the notifier's returned counts, not the number of versions.
                sent += await _notifier.NotifyInternalPriceEffectiveSoonAsync(version, agencyIds, days);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Nhắc bảng giá nội bộ sắp áp dụng {Code} lỗi", version.VersionCode);
            }
        }
        return sent;
    }

    /// <summary>
    /// NPP nào thực sự thấy bản này khi đến hạn = có áp dụng VÀ chính bản này là bản được chọn cho NPP
    /// vào ngày hiệu lực của nó.
    /// </summary>
    private async Task<List<int>> AffectedAgencyIdsAsync(InternalPriceVersion version)
    {
        // Infos are built for all versions of the same kind, whatever their status, so the
        // resolver compares this version against its real competitors.
        var infos = await LoadInfosAsync(await _versionRepo.Query().Where(v => v.Kind == version.Kind).ToListAsync());
        var all = infos.Values.ToList();
        if (!infos.TryGetValue(version.Id, out var info))
            return new List<int>();
        var agencyIds = await _agencyRepo.Query()
            .Where(a => a.AgencyType == AgencyType.Franchise)
            .Select(a => a.Id).ToListAsync();
        // An agency is kept only if the version covers it and the resolver picks this very version
        // on its own EffectiveFrom, so an agency served by a different version that day is not
        // reminded.
        return agencyIds.Where(agencyId => info.Covers(agencyId)
            && InternalPriceResolver.Resolve(all, info.Kind, agencyId, info.EffectiveFrom)?.Id == info.Id)
            .ToList();
    }

    /// <summary>
    /// Tra bảng giá nội bộ phù hợp cho NPP + ngày (Đã duyệt · còn hiệu lực · trùng phạm vi · eff mới nhất)
    /// kèm danh sách cell. <c>null</c> nếu không tìm thấy bản nào trong scope.
    /// </summary>
    public async Task<InternalPriceResolved?> ResolveAsync(
        InternalPriceTableKind kind, int? agencyId, DateTime date)
    {
        // The time of day is dropped before resolving.
        var version = await ResolveVersionAsync(kind, agencyId, date.Date);
        if (version == null)
            return null;
        var cells = await _cellRepo.Query().Where(c => c.VersionId == version.Id).ToListAsync();
        return new InternalPriceResolved(version, cells);
    }

    private async Task<InternalPriceVersion?> ResolveVersionAsync(
        InternalPriceTableKind kind, int? agencyId, DateTime day)
    {
        var versions = await _versionRepo.Query()
            .Where(v => v.Kind == kind && v.Status == InternalPriceVersionStatus.Approved)
            .ToListAsync();
        // With no approved versions of this kind, scopes are never loaded.
        if (versions.Count == 0)
            return null;
        var infos = await LoadInfosAsync(versions);
        var picked = InternalPriceResolver.Resolve(infos.Values, kind, agencyId, day);
        // The picked info comes from these same versions, so Single finds exactly one entity to
        // return.
        return picked == null ? null : versions.Single(v => v.Id == picked.Id);
    }

    /// <summary>Tải thông tin phạm vi + hiệu lực cho danh sách bản.</summary>
    private async Task<Dictionary<int, InternalPriceVersionInfo>> LoadInfosAsync(
        List<InternalPriceVersion> versions)
    {
        var ids = versions.Select(v => v.Id).ToList();
        // The scope query is skipped when there are no IDs.
        var scopes = ids.Count == 0
            ? new List<InternalPriceVersionScope>()
            : await _scopeRepo.Query().Where(s => ids.Contains(s.VersionId)).ToListAsync();
        // Scope agency IDs are grouped per version; a version with no scope rows gets null passed
        // to InternalPriceVersionInfo.From.
        var byVersion = scopes.GroupBy(s => s.VersionId)
            .ToDictionary(g => g.Key, g => g.Select(s => s.AgencyId).ToList());
        return versions.ToDictionary(
            v => v.Id,
            v => InternalPriceVersionInfo.From(v, byVersion.TryGetValue(v.Id, out var a) ? a : null));
    }

    private static bool IsVisibleToAgency(
        InternalPriceVersionInfo info, IEnumerable<InternalPriceVersionInfo> all, int agencyId, DateTime today)
    {
        // A version is visible only when approved, covering the agency, and either resolved for
        // today or the next applicable one for that agency.
        if (info.Status != InternalPriceVersionStatus.Approved
            || !info.Covers(agencyId))
            return false;
        // The sequence is materialised once because both resolver calls enumerate it.
        var list = all.ToList();
        // Đang hiệu lực của NPP, hoặc bản ưu tiên sắp tới của đúng NPP này.
        if (InternalPriceResolver.Resolve(list, info.Kind, agencyId, today)?.Id == info.Id)
            return true;
        return InternalPriceResolver.NextApplicable(list, info.Kind, agencyId, today)?.Version.Id == info.Id;
    }

    /// <summary>Tạo các dòng phạm vi NPP cho bản (chỉ khi phạm vi là NPP được chọn).</summary>
    private List<InternalPriceVersionScope> ScopeRows(
        int versionId, InternalPriceScopeType scopeType, IEnumerable<int>? agencyIds, InternalPriceActor actor,
        DateTimeOffset now)
    {
        // Only the Selected scope type yields rows; IDs are filtered to positive and
        // de-duplicated, so [3, 3, 0, 5] gives rows for 3 and 5.
        if (scopeType != InternalPriceScopeType.Selected)
            return new List<InternalPriceVersionScope>();
        return (agencyIds ?? Enumerable.Empty<int>())
            .Where(x => x > 0)
            .Distinct()
            .Select(agencyId =>
            {
                var scope = new InternalPriceVersionScope { VersionId = versionId, AgencyId = agencyId };
                // New rows are stamped with the last argument true, while soft-deleted rows in
                // ReplaceScopesAsync use false.
                Stamp(scope, actor, now, true);
                return scope;
            })
            .ToList();
    }

    /// <summary>Đồng bộ phạm vi NPP của bản: xoá mềm dòng thừa, thêm dòng còn thiếu.</summary>
    private async Task ReplaceScopesAsync(
        int versionId, InternalPriceScopeType scopeType, IEnumerable<int>? agencyIds, InternalPriceActor actor,
        DateTimeOffset now)
    {
        // For any scope type other than Selected the wanted set is empty, so every current row is
        // soft-deleted below.
        var wanted = scopeType == InternalPriceScopeType.Selected
            ? (agencyIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToHashSet()
            : new HashSet<int>();
        var current = await _scopeRepo.Query().Where(s => s.VersionId == versionId).ToListAsync();
        // Rows not wanted are marked IsDeleted and stamped, then saved in one UpdateAsync call
        // instead of being physically removed.
        var removed = current.Where(s => !wanted.Contains(s.AgencyId)).ToList();
        foreach (var scope in removed)
        {
            scope.IsDeleted = true;
            Stamp(scope, actor, now, false);
        }
        if (removed.Count > 0)
            await _scopeRepo.UpdateAsync(removed);
        // The diff keeps untouched rows as they are: current {1, 2} with wanted {2, 3}
        // soft-deletes 1, inserts 3 and leaves 2 alone.
        var have = current.Select(s => s.AgencyId).ToHashSet();
        // Selected is passed explicitly because the wanted set has already been filtered by scope
        // type.
        var added = ScopeRows(versionId, InternalPriceScopeType.Selected, wanted.Where(a => !have.Contains(a)), actor, now);
        if (added.Count > 0)
            await _scopeRepo.InsertAsync(added);
    }
}

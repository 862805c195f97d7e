/*
 * Handles the admin actions on one franchise portal access code: opening and closing content
 * sections, extending its expiry and revoking it. Each public action first resolves the code
 * through FindScopedAsync and returns not-found when that yields null. It then performs its write
 * inside SaveWithHistoryAsync, pairing the change with an entry built by History. Unlock and lock
 * work on access-section rows that link a code to a section, while extend and revoke go through
 * _store, with the current time read once per call so the row and its history share it.
 */
#nullable enable

using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchisePortalAccessCodeService : IFranchisePortalAccessCodeService
{
    /// <summary>
    /// Repeated province ids are collapsed first, and ids with no name map to an empty string and
    /// are dropped. So ids [3, 3, 7] with only 3 named yield just that one name, with no dangling
    /// separator.
    /// </summary>
    private static string JoinProvinces(IEnumerable<int> provinceIds, IReadOnlyDictionary<int, string> names) =>
        string.Join(", ", provinceIds.Distinct()
            .Select(id => names.GetValueOrDefault(id, string.Empty))
            .Where(n => n.Length > 0));

    private static T ApplyPriceSummary<T>(T item, PriceSummary? summary) where T : FranchisePortalAccessCodeItem
    {
        // With no summary the state falls back to "none" while the label and province name become
        // null. The same item is returned, so the call can be chained.
        item.PriceScopeState = summary?.State ?? "none";
        item.PriceScopeLabel = summary?.Label;
        item.PriceScopeProvinceName = summary?.ProvinceName;
        return item;
    }

    /// <summary>
    /// Created and updated stamps take the same actor and instant, so a new row starts with both
    /// pairs equal.
    /// </summary>
    private static FranchisePortalAccessPriceItem NewPriceItem(
        int accessCodeId, int wardId, int provinceId,
        string name, FranchisePortalActor actor, DateTimeOffset now) => new()
    {
        AccessCodeId = accessCodeId,
        WardId = wardId,
        ProvinceId = provinceId,
        Name = name.Length <= MaxPageSize ? name : name[..MaxPageSize],
        CreatedTime = now,
        CreatedBy = actor.UserId,
        CreatedByUserName = actor.UserName,
        UpdatedTime = now,
        UpdatedBy = actor.UserId,
        UpdatedByUserName = actor.UserName
    };

    // Chỉ người phụ trách đúng đăng ký đó mới tạo được mã truy cập.
    private static string? CreateOwnerError(int? picId, string? picUserName, int actorUserId, string leadCode)
    {
        // The pattern `is > 0` rejects both null and non-positive ids, so they fall through to the
        // no-owner message. When there is an owner, a null result means the actor is that owner
        // and may proceed. A missing owner name is replaced by a generic word in the message.
        if (picId is > 0)
        {
            return picId.Value == actorUserId
                ? null
                : $"Chỉ người phụ trách đăng ký {leadCode} ({picUserName ?? "người khác"}) tạo được mã truy cập.";
        }
        return $"Đăng ký {leadCode} chưa có người phụ trách — giao người phụ trách trước, người đó tạo mã.";
    }

    /// <summary>
    /// Takes the newest active code for the lead, ordering by creation time and then id, so equal
    /// timestamps still give one fixed row. The code is read without tracking because it is only
    /// inspected.
    /// </summary>
    private Task<FranchisePortalAccessCode?> LiveCodeOfLeadAsync(int leadId) =>
        _repository.Query().AsNoTracking()
            .Where(x => x.FranchiseLeadId == leadId &&
                        x.Status == FranchisePortalAccessCodeStatus.Active)
            .OrderByDescending(x => x.CreatedTime).ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Only the prefix of the live code is shown, and the rest is masked.
    /// </summary>
    private static string LiveCodeExistsMessage(string leadCode, FranchisePortalAccessCode live) =>
        $"Đăng ký {leadCode} đã có mã truy cập NQ-{live.CodePrefix}-···· chưa thu hồi — gia hạn mã đó, " +
        "hoặc thu hồi rồi mới tạo mã mới.";

    public Task<FranchisePortalResult> UnlockAsync(
        int id, IReadOnlyCollection<int> sectionIds, FranchisePortalActor actor)
    {
        // A null list becomes empty, and non-positive ids and duplicates are dropped. If nothing
        // remains, the filter matches no section and the core returns its nothing-to-open error.
        var wanted = (sectionIds ?? []).Where(x => x > 0).Distinct().ToList();
        return UnlockCoreAsync(id, actor, sections => sections.Where(s => wanted.Contains(s.Id)));
    }

    /// <summary>
    /// Passes the query through unchanged, so every active section is a candidate.
    /// </summary>
    public Task<FranchisePortalResult> UnlockAllAsync(int id, FranchisePortalActor actor) =>
        UnlockCoreAsync(id, actor, sections => sections);

    /// <summary>
    /// The pick delegate narrows the active-section query before ordering, which lets both public
    /// unlock calls share the checks, the skipping of already open sections and the save.
    /// </summary>
    private async Task<FranchisePortalResult> UnlockCoreAsync(
        int id, FranchisePortalActor actor,
        Func<IQueryable<FranchisePortalSection>, IQueryable<FranchisePortalSection>> pick)
    {
        var accessCode = await FindScopedAsync(id, actor);
        if (accessCode is null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }
        // A revoked code cannot gain sections, and unlike a repeated revoke this is reported as
        // invalid rather than success.
        if (accessCode.Status == FranchisePortalAccessCodeStatus.Revoked)
        {
            return FranchisePortalResult.Invalid(RevokedMessage);
        }

        var sections = await pick(_sectionRepository.Query().Where(s => s.IsActive))
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Id).ToListAsync();
        if (sections.Count == 0)
        {
            return FranchisePortalResult.Invalid("Không có mục nào đang bật để mở.");
        }

        // Bỏ mục đã mở rồi — không thì bấm lần hai lại đụng uq_fpas_code__section và báo lỗi.
        var already = await _accessSectionRepository.Query()
            .Where(a => a.AccessCodeId == accessCode.Id).Select(a => a.SectionId).ToListAsync();
        // For example, if sections 1, 2 and 3 are wanted and 2 is already open, only 1 and 3 are
        // inserted. If all are open already, the method returns Ok with no write and no history.
        var toUnlock = sections.Where(s => !already.Contains(s.Id)).ToList();
        if (toUnlock.Count == 0)
        {
            return FranchisePortalResult.Ok(accessCode.Id);
        }

        var now = DateTimeHelper.CurrentTime();
        var rows = toUnlock.Select(s => new FranchisePortalAccessSection
        {
            AccessCodeId = accessCode.Id,
            SectionId = s.Id,
            UnlockedAt = now,
            UnlockedBy = actor.UserId,
            UnlockedByUserName = actor.UserName,
            CreatedTime = now,
            CreatedBy = actor.UserId,
            CreatedByUserName = actor.UserName,
            UpdatedTime = now,
            UpdatedBy = actor.UserId,
            UpdatedByUserName = actor.UserName
        }).ToList();

        try
        {
            // The history text names only the newly inserted sections, in sort order.
            await SaveWithHistoryAsync(async () =>
            {
                await _accessSectionRepository.InsertAsync(rows);
                return true;
            }, () => History(accessCode.Id, FranchisePortalAccessHistoryAction.UnlockSections, actor, now,
                $"Mở mục: {string.Join(", ", toUnlock.Select(s => s.Title))}"));
        }
        catch (Exception)
        {
            // Hai lần bấm song song: đọc lại, mục nào giờ đã có thì coi là thành công.
            var unlockedNow = await _accessSectionRepository.Query()
                .Where(a => a.AccessCodeId == accessCode.Id).Select(a => a.SectionId).ToListAsync();
            // If every row is now present, another request did the work and this counts as
            // success. If only some are present, the state moved underneath this request and the
            // caller is told it changed. If none are present, the error is rethrown.
            if (toUnlock.All(s => unlockedNow.Contains(s.Id)))
            {
                return FranchisePortalResult.Ok(accessCode.Id);
            }
            if (toUnlock.Any(s => unlockedNow.Contains(s.Id)))
            {
                return FranchisePortalResult.Invalid(ChangedMessage);
            }
            throw;
        }

        return FranchisePortalResult.Ok(accessCode.Id);
    }

    // Khoá mục — mục chưa mở thì bỏ qua, không báo lỗi (admin khoá lại là chuyện bình thường).
    public async Task<FranchisePortalResult> LockAsync(
        int id, IReadOnlyCollection<int> sectionIds, FranchisePortalActor actor)
    {
        var accessCode = await FindScopedAsync(id, actor);
        if (accessCode is null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }

        // Same cleaning as unlock. An empty list skips the query and ends as Ok below.
        var wanted = (sectionIds ?? []).Where(x => x > 0).Distinct().ToList();
        var rows = wanted.Count == 0
            ? []
            : await _accessSectionRepository.Query()
                .Where(a => a.AccessCodeId == accessCode.Id && wanted.Contains(a.SectionId)).ToListAsync();
        // Having nothing to remove counts as success, and no history entry is written.
        if (rows.Count == 0)
        {
            return FranchisePortalResult.Ok(accessCode.Id);
        }

        // Ghi luôn tên mục đã khoá vào lịch sử.
        var lockedIds = rows.Select(r => r.SectionId).ToList();
        // Titles are looked up without the IsActive filter used on unlock, so a section switched
        // off since it was opened is still named in the history.
        var titles = await _sectionRepository.QueryAll()
            .Where(s => lockedIds.Contains(s.Id))
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Id).Select(s => s.Title).ToListAsync();

        var now = DateTimeHelper.CurrentTime();
        await SaveWithHistoryAsync(async () =>
        {
            await _accessSectionRepository.RemoveAsync(rows);
            return true;
        }, () => History(accessCode.Id, FranchisePortalAccessHistoryAction.LockSections, actor, now,
            $"Khoá mục: {string.Join(", ", titles)}"));

        return FranchisePortalResult.Ok(accessCode.Id);
    }

    public async Task<FranchisePortalResult> ExtendAsync(int id, FranchisePortalActor actor)
    {
        var accessCode = await FindScopedAsync(id, actor);
        if (accessCode is null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }
        if (accessCode.Status == FranchisePortalAccessCodeStatus.Revoked)
        {
            return FranchisePortalResult.Invalid(RevokedMessage);
        }

        var now = DateTimeHelper.CurrentTime();
        // The old expiry is captured before saving, so the history shows the change and the store
        // call receives the value this request saw. A false result from the save is reported as a
        // concurrent change.
        var oldExpiry = accessCode.ExpiresAt;
        // The rules decide whether extending is allowed yet. When it is refused, the message shows
        // the current expiry.
        if (!FranchisePortalAccessRules.CanExtend(accessCode, now))
        {
            return FranchisePortalResult.Invalid($"Mã còn hạn tới {FormatTime(oldExpiry)}, chưa cần gia hạn.");
        }

        var newExpiry = FranchisePortalAccessRules.ExtendedExpiry(accessCode, now);
        var ok = await SaveWithHistoryAsync(
            () => _store.ExtendAsync(accessCode.Id, oldExpiry, newExpiry, now, actor.UserId, actor.UserName),
            () => History(accessCode.Id, FranchisePortalAccessHistoryAction.Extend, actor, now,
                $"Hạn: {FormatTime(oldExpiry)} → {FormatTime(newExpiry)}"));
        return ok
            ? FranchisePortalResult.Ok(accessCode.Id)
            : FranchisePortalResult.Invalid(ChangedMessage); // bấm song song
    }

    public async Task<FranchisePortalResult> RevokeAsync(
        int id, string? reason, FranchisePortalActor actor)
    {
        // The length limit applies to the trimmed reason, and only when one remains.
        var revokeReason = TrimToNull(reason);
        if (revokeReason is not null && revokeReason.Length > MaxReasonLength)
        {
            return FranchisePortalResult.Invalid("Lý do thu hồi tối đa 500 ký tự.");
        }

        var accessCode = await FindScopedAsync(id, actor);
        if (accessCode is null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }
        // Revoking an already revoked code is treated as success and writes no second history
        // entry.
        if (accessCode.Status == FranchisePortalAccessCodeStatus.Revoked)
        {
            return FranchisePortalResult.Ok(accessCode.Id);
        }

        var now = DateTimeHelper.CurrentTime();
        // The history factory reads this count, which the save action sets. It reflects the visits
        // closed by this call only if the factory is invoked after that action.
        var closedVisits = 0;
        // Luôn ghi lịch sử kể cả khi số session bằng 0: lịch sử là bằng chứng ai thu hồi và vì sao
        // — không thể vì "không có gì để đóng" mà thiếu mất hành động.
        await SaveWithHistoryAsync(async () =>
        {
            // When the store refuses the revoke, open visits are left untouched and the action
            // reports false.
            if (!await _store.RevokeAsync(accessCode.Id, revokeReason, now, actor.UserId, actor.UserName))
            {
                return false;
            }
            closedVisits = await _store.EndOpenVisitsAsync(accessCode.Id, now, actor.UserId, actor.UserName);
            return true;
        }, () =>
        {
            // The reason line is always present, with a placeholder when no reason was given. The
            // visit count is added only when at least one visit was closed.
            var changes = new List<string> { $"Lý do: {revokeReason ?? "(không ghi)"}" };
            if (closedVisits > 0)
            {
                changes.Add($"Đóng {closedVisits} phiên đang mở");
            }
            return History(accessCode.Id, FranchisePortalAccessHistoryAction.Revoke, actor, now,
                changes.ToArray());
        });

        return FranchisePortalResult.Ok(accessCode.Id);
    }
}

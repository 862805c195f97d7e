/*
 * Builds a price balance view for one date, either for one agency or network-wide. After access
 * and input checks, it picks one version per table kind: the previewed version for its own kind,
 * otherwise whatever ResolveVersionAsync finds for the agency and date. Cells for all picked
 * versions are loaded in one query and grouped by version. They go to
 * InternalPriceBalanceCheck.Compute together with the Distance frame entries and the minimum
 * retain percent, and the outcome is mapped into the returned item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Service nghiệp vụ bảng giá nội bộ.
/// </summary>
public partial class InternalPriceService
    : IInternalPriceService
{
    /// <summary>
    /// Tải balance view: gom cells của các version đang có hiệu lực trên 1 ngày (kèm bản xem thử nếu có),
    /// chạy balance check cho bưu cục được chọn hoặc toàn mạng.
    /// </summary>
    public async Task<InternalPriceResult<InternalPriceBalanceItem>> BalanceCheckAsync(
        int? agencyId,
        DateTime? date,
        int? draftVersionId,
        InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        // Only users who can see everything may continue, so a user limited to some agencies is
        // refused even for an agency they can see.
        if (!access.CanSeeAll)
            return InternalPriceResult<InternalPriceBalanceItem>.Forbidden("Bạn không có quyền với bảng giá nội bộ này.");

        var balDate = (date ?? Today).Date;
        // A zero or negative agencyId is treated like null, so 0 gives a network-wide check and
        // keeps the default label.
        int? agency = agencyId.HasValue && agencyId.Value > 0 ? agencyId : null;
        var agencyLabel = "Toàn mạng";
        if (agency.HasValue)
        {
            var a = await _agencyRepo.Query()
                .Where(a2 => a2.Id == agency.Value)
                .Select(a2 => new { a2.Name, a2.Code })
                .FirstOrDefaultAsync();
            // A positive id that matches no agency fails the call instead of falling back to
            // network-wide.
            if (a == null)
                return InternalPriceResult<InternalPriceBalanceItem>.Fail("Không tìm thấy bưu cục.");
            agencyLabel = $"{a.Code} — {a.Name}";
        }

        InternalPriceVersion? draft = null;
        if (draftVersionId.HasValue && draftVersionId.Value > 0)
        {
            draft = await _versionRepo.Query()
                .FirstOrDefaultAsync(v => v.Id == draftVersionId.Value);
            if (draft == null)
                return InternalPriceResult<InternalPriceBalanceItem>.NotFound("Không tìm thấy phiên bản bảng giá.");
            // Any status except Cancelled may be previewed, not only Draft.
            if (draft.Status == InternalPriceVersionStatus.Cancelled)
                return InternalPriceResult<InternalPriceBalanceItem>.Fail("Bản đã huỷ — không dùng để xem thử cân đối.");
        }

        var picked = new Dictionary<InternalPriceTableKind, (InternalPriceVersion Version, bool IsDraft)>();
        foreach (var kind in System.Enum.GetValues<InternalPriceTableKind>())
        {
            // The previewed version replaces resolution only for its own kind; the other kinds
            // still use the version resolved for the date.
            if (draft != null && draft.Kind == kind)
            {
                // IsDraft is true only when the status is Draft, so a previewed non-draft version
                // is shown as not a draft.
                picked[kind] = (draft, draft.Status == InternalPriceVersionStatus.Draft);
                continue;
            }

            var active = await ResolveVersionAsync(kind, agency, balDate);
            // A kind with no version in force on the date is left out of the dictionary.
            if (active != null)
                picked[kind] = (active, false);
        }

        var cellsByVersion = new Dictionary<int, List<InternalPriceCell>>();
        // Distinct keeps each version id once in the IN list of the cell query.
        var ids = picked.Values.Select(p => p.Version.Id).Distinct().ToList();
        if (ids.Count > 0)
        {
            var all = await _cellRepo.Query()
                .Where(c => ids.Contains(c.VersionId))
                .ToListAsync();
            foreach (var grp in all.GroupBy(c => c.VersionId))
                cellsByVersion[grp.Key] = grp.ToList();
        }

        // A kind with no picked version, or a version with no cells, yields an empty list, so
        // Compute always receives three lists.
        List<InternalPriceCell> cellsOf(InternalPriceTableKind kind) =>
            picked.TryGetValue(kind, out var p) && cellsByVersion.TryGetValue(p.Version.Id, out var cs) ? cs : new List<InternalPriceCell>();
        // A kind with no picked version gives null despite the non-nullable return type.
        InternalPriceVersionRef metaOf(InternalPriceTableKind kind) =>
            picked.TryGetValue(kind, out var p) ? ToRef(p.Version, p.IsDraft) : null!;

        // The frame always comes from the Distance table, whatever agency is chosen.
        var (_, frame) = await LoadListedFrameAsync(InternalPriceTableKind.Distance);
        // The same value drives Compute and is echoed in the result, so the threshold shown is the
        // one applied.
        var minRetain = await MinRetainPercentAsync();

        var bal = InternalPriceBalanceCheck.Compute(
            frame.Entries,
            cellsOf(InternalPriceTableKind.Distance),
            cellsOf(InternalPriceTableKind.Pickup),
            cellsOf(InternalPriceTableKind.Delivery),
            minRetainPercent: minRetain);

        // Frame warnings are appended after the balance messages.
        var data = new InternalPriceBalanceItem
        {
            Date = balDate,
            AgencyId = agency,
            AgencyName = agencyLabel,
            Purchase = metaOf(InternalPriceTableKind.Distance),
            Pickup = metaOf(InternalPriceTableKind.Pickup),
            Delivery = metaOf(InternalPriceTableKind.Delivery),
            MinRetainPercent = minRetain,
            Rows = bal.Rows.Select(ToBalanceRowItem).ToList(),
            Messages = bal.Messages.Concat(frame.Warnings).ToList(),
            NegativeCount = bal.NegativeCount,
            BelowThresholdCount = bal.BelowThresholdCount,
            IncompleteCount = bal.IncompleteCount,
        };
        return InternalPriceResult<InternalPriceBalanceItem>.Ok(data);
    }
}

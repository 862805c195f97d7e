using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Implementation mặc định của <see cref="IFranchiseWalletService"/> (Phụ lục C2, C5).</summary>
public partial class FranchiseWalletService : IFranchiseWalletService
{
    /// <summary>Chỉ người xem được mọi bưu cục mới xem được danh sách ghi chú.
    /// Mặc định chỉ các ghi chú chưa xử lý; from/to lọc theo LastSeenAt.</summary>
    public async Task<InternalPriceResult<List<FranchiseLedgerIssueItem>>> ListIssuesAsync(
        InternalPriceActor actor,
        FranchiseLedgerIssueKind? kind = null,
        int? agencyId = null,
        bool includeResolved = false,
        DateTime? from = null,
        DateTime? to = null)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanSeeAll)
            return InternalPriceResult<List<FranchiseLedgerIssueItem>>.Forbidden(
                "Bạn không có quyền với bảng giá nội bộ này.");

        var query = _issueRepo.Query().AsNoTracking();
        if (!includeResolved)
            query = query.Where(i => !i.IsResolved);
        if (kind.HasValue)
            query = query.Where(i => i.IssueKind == kind.Value);
        // An agencyId of zero or below is treated as no agency filter.
        if (agencyId.HasValue && agencyId.Value > 0)
            query = query.Where(i => i.AgencyId == agencyId.Value);
        if (from.HasValue)
        {
            // The date filter uses whole calendar days in the Vietnam offset, and any time part of
            // from is dropped. For example, a from on the 10th starts at 00:00+07:00 on the 10th,
            // even if the value is stored in UTC.
            var start = new DateTimeOffset(from.Value.Date, VietnamOffset);
            query = query.Where(i => i.LastSeenAt >= start);
        }
        if (to.HasValue)
        {
            // The end bound is the start of the day after to, and it is exclusive. So a to on the
            // 10th keeps rows up to 23:59:59 on the 10th at +07:00, and from and to on the same
            // day cover exactly that one day.
            var end = new DateTimeOffset(to.Value.Date.AddDays(1), VietnamOffset);
            query = query.Where(i => i.LastSeenAt < end);
        }

        // Only the 500 most recently seen notes come back. Older matches are dropped silently,
        // with no paging or total count, so narrow the filters to reach them.
        var issues = await query
            .OrderByDescending(i => i.LastSeenAt)
            .Take(500)
            .ToListAsync();

        // Agency names are fetched in one query for only the agencies on this page. When no note
        // has an agency, the query is skipped and every AgencyName stays null.
        var agencyIds = issues.Where(i => i.AgencyId.HasValue).Select(i => i.AgencyId!.Value).Distinct().ToList();
        var names = agencyIds.Count == 0
            ? new Dictionary<int, string>()
            : await _agencyRepo.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name ?? a.Code ?? a.Id.ToString());

        return InternalPriceResult<List<FranchiseLedgerIssueItem>>.Ok(issues.Select(i => new FranchiseLedgerIssueItem
        {
            Id = i.Id,
            OrderId = i.OrderId,
            OrderCode = i.OrderCode,
            Message = i.Message,
            SeenCount = i.SeenCount,
            LastSeenAt = i.LastSeenAt,
            CreatedTime = i.CreatedTime,
            IssueKind = (int)i.IssueKind,
            AgencyId = i.AgencyId,
            AgencyName = i.AgencyId.HasValue && names.TryGetValue(i.AgencyId.Value, out var n) ? n : null,
            IssueKindName = IssueKindName(i.IssueKind),
            IsResolved = i.IsResolved,
            ResolvedAt = i.ResolvedAt,
        }).ToList());
    }

    /// <summary>Tên hiển thị của loại ghi chú.</summary>
    public static string IssueKindName(FranchiseLedgerIssueKind kind) => kind switch
    {
        FranchiseLedgerIssueKind.Law => "Luật",
        FranchiseLedgerIssueKind.Technical => "Lỗi kỹ thuật",
        FranchiseLedgerIssueKind.WillBlock => "Chặn / sẽ chặn xuất kho",
        FranchiseLedgerIssueKind.Invariant => "Lệch bất biến",
        FranchiseLedgerIssueKind.ChotCuoc => "Ghi chú chốt cước",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Quét lại phần hạch toán của 1 đơn (Phụ lục C2): gọi engine + trả về mọi dòng sổ
    /// của đơn và các ghi chú chưa xử lý (IssueCount). Cần quyền quản lý Ví bưu cục.
    /// </summary>
    public async Task<InternalPriceResult<FranchiseLedgerReconcileItem>> ReconcileOrderAsync(
        int orderId,
        InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanManage)
            return InternalPriceResult<FranchiseLedgerReconcileItem>.Forbidden(
                "Cần quyền quản lý Ví bưu cục.");

        // The engine pass runs first, so the entries and open notes read below already include any
        // rows it inserted or changed.
        var run = await _ledger.ReconcileOrderAsync(orderId);

        // Lấy mọi dòng sổ của đơn
        var entries = await _entryRepo.Query()
            .Where(e => e.OrderId == orderId)
            .OrderBy(e => e.Id)
            .ToListAsync();

        // Lấy message các ghi chú chưa xử lý của đơn
        var issues = await _issueRepo.Query()
            .Where(i => i.OrderId == orderId && !i.IsResolved)
            .Select(i => i.Message)
            .ToListAsync();

        return InternalPriceResult<FranchiseLedgerReconcileItem>.Ok(new FranchiseLedgerReconcileItem
        {
            OrderId = orderId,
            InsertedCount = run.InsertedCount,
            ChangedCount = run.ChangedCount,
            Entries = await ToItemsAsync(entries, await DualApprovalThresholdAsync()),
            IssueCount = issues.Count,
            Issues = issues,
        });
    }

    private async Task<CustomerOwnerAgencyItem> OwnerItemAsync(
        int customerId, int? ownerAgencyId, bool canEdit)
    {
        var companies = await _agencyRepo.Query()
            .Where(a => a.AgencyType == AgencyType.BanKinhDoanh)
            .OrderBy(a => a.Name)
            .ToListAsync();
        return new CustomerOwnerAgencyItem
        {
            CustomerId = customerId,
            OwnerAgencyId = ownerAgencyId is > 0 ? ownerAgencyId : null,
            OwnerAgencyName = ownerAgencyId is > 0
                ? companies.FirstOrDefault(a => a.Id == ownerAgencyId)?.Name
                : null,
            CanEdit = canEdit,
            Options = companies.Select(a => new InternalPriceAgencyOption
            {
                Id = a.Id,
                Code = a.Code ?? string.Empty,
                Name = a.Name ?? string.Empty,
                Status = (int)a.Status,
                IsActive = a.Status == AgencyStatus.Active,
            }).ToList(),
        };
    }

    /// <summary>
    /// Số EventSeq <b>tiếp theo</b> cho dòng sửa tay của đơn <paramref name="orderId"/> ⨯ bưu cục ⨯
    /// loại dòng: lớn nhất hiện có + 1, hoặc 0 khi chưa có dòng nào hay không gắn đơn.
    /// </summary>
    private async Task<int> NextManualSeqAsync(int? orderId, int agencyId, WalletEntryType type)
    {
        // A null, zero or negative order id gives 0 without touching the database.
        if (orderId is not > 0) return 0; // không gắn đơn thì không có EventSeq
        var seqs = await _entryRepo.QueryAll()
            .Where(e => e.OrderId == orderId && e.AgencyId == agencyId
                && e.EntryType == type && e.EventType == WalletEventType.ManualEdit)
            .Select(e => e.EventSeq)
            .ToListAsync();
        // The next number is the largest existing EventSeq plus one, not the count. For example,
        // existing 0 and 2 give 3. With no rows the first manual edit gets 0.
        return seqs.Count == 0 ? 0 : seqs.Max() + 1;
    }
}

using System;
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Quyền dẫn đường — ví trả trước ảo.</summary>
public class FranchiseWalletNavPermissionItem
{
    /// <summary>Nhà mạng xem ví của mình — chỉ áp tài khoản nhà mạng.</summary>
    public bool CanViewOwn { get; set; }

    /// <summary>Quản lý bật ví, chỉnh cấu hình.</summary>
    public bool CanManage { get; set; }

    /// <summary>Duyệt điều chỉnh.</summary>
    public bool CanApprove { get; set; }

    /// <summary>Ngưỡng VND. Từ ngưỡng trở lên cần hai người duyệt.</summary>
    public decimal DualApprovalThreshold { get; set; }

    /// <summary>Thiết lập cấu hình ví.</summary>
    public bool CanConfig { get; set; }

    /// <summary>Nhà mạng rút tiền — chỉ áp tài khoản nhà mạng.</summary>
    public bool CanWithdraw { get; set; }

    /// <summary>Công ty duyệt và chuyển tiền ra.</summary>
    public bool CanTreasury { get; set; }

    /// <summary>Xem sổ từng bút toán.</summary>
    public bool CanViewEntries { get; set; }

    /// <summary>
    /// This flag widens the view beyond the own agency given by OwnAgencyId.
    /// </summary>
    public bool CanSeeAll { get; set; }

    /// <summary>Danh sách tài khoản ví.</summary>
    public bool CanListWallets { get; set; }

    /// <summary>Xem số dư và số tiền.</summary>
    public bool CanSeeFunds { get; set; }

    /// <summary>Agency của nhà mạng (0 khi không phải).</summary>
    public int OwnAgencyId { get; set; }

    /// <summary>Tên nhà mạng của mình.</summary>
    public string? OwnAgencyName { get; set; }
}

/// <summary>Một bút toán biến động số dư.</summary>
public class FranchiseWalletEntryItem
{
    public long Id { get; set; }
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public int? OrderId { get; set; }
    public string? OrderCode { get; set; }
    public WalletEntryType EntryType { get; set; }

    /// <summary>Mã bút toán.</summary>
    public string EntryCode { get; set; } = string.Empty;

    /// <summary>Tên bút toán.</summary>
    public string EntryName { get; set; } = string.Empty;

    /// <summary>
    /// Amount is decimal VND. Whether it affects the balance depends on IsInformational,
    /// CountsInBalance and Status, not on the amount itself.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>Không tác động số dư — chỉ là thông tin.</summary>
    public bool IsInformational { get; set; }

    /// <summary>
    /// This is kept separate from IsInformational, so both flags are sent and neither is derived
    /// from the other.
    /// </summary>
    public bool CountsInBalance { get; set; }

    public WalletEntryStatus Status { get; set; }

    /// <summary>Nhãn tiếng Việt của trạng thái.</summary>
    public string StatusName { get; set; } = string.Empty;

    /// <summary>Nhãn tiếng Việt của loại sự kiện.</summary>
    public string EventName { get; set; } = string.Empty;

    /// <summary>Loại sự kiện nghiệp vụ.</summary>
    public WalletEventType EventType { get; set; }

    /// <summary>Thành phần tiền của bút toán.</summary>
    public WalletMoneyComponent MoneyComponent { get; set; }

    /// <summary>Thời điểm sự kiện.</summary>
    public DateTimeOffset EventAt { get; set; }

    /// <summary>Thời điểm ghi sổ.</summary>
    public DateTimeOffset? PostedAt { get; set; }

    /// <summary>Mã bậc giá đã khóa.</summary>
    public int? PriceVersionId { get; set; }
    /// <summary>
    /// Display code for the PriceVersionId above. It is nullable in the same way.
    /// </summary>
    public string? PriceVersionCode { get; set; }

    /// <summary>Mã tuyến đã khóa.</summary>
    public int? RouteId { get; set; }

    /// <summary>Gram chịu cước.</summary>
    public decimal? ChargeWeightGram { get; set; }

    /// <summary>Diễn giải cơ sở tính.</summary>
    public string? Basis { get; set; }

    /// <summary>Đối tác của bút toán.</summary>
    public int? CounterpartyAgencyId { get; set; }
    /// <summary>
    /// Display name for CounterpartyAgencyId.
    /// </summary>
    public string? CounterpartyAgencyName { get; set; }

    /// <summary>Người thu tiền.</summary>
    public string? CashierUserName { get; set; }
    /// <summary>
    /// The agency of the cashier named in CashierUserName.
    /// </summary>
    public int? CashierAgencyId { get; set; }
    public string? CashierAgencyName { get; set; }

    /// <summary>Bút toán bị đảo bởi bút toán này.</summary>
    public long? ReversalOfEntryId { get; set; }

    /// <summary>Bút toán tham chiếu.</summary>
    public long? ReferenceEntryId { get; set; }

    /// <summary>Kỳ đối soát chứa bút toán.</summary>
    public int? SettlementId { get; set; }
    /// <summary>
    /// Display code for SettlementId. It is null when the entry belongs to no period.
    /// </summary>
    public string? SettlementCode { get; set; }

    public string? Reason { get; set; }

    public string CreatedByUserName { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }

    /// <summary>Tên người duyệt lần một — null nếu chưa duyệt.</summary>
    public string ApprovedByUserName { get; set; }
    /// <summary>
    /// Time of the first approval. It pairs with ApprovedByUserName.
    /// </summary>
    public DateTimeOffset? ApprovedAt { get; set; }

    /// <summary>Tên người duyệt lần hai — null nếu không cần (dưới ngưỡng) hoặc chưa duyệt.</summary>
    public string SecondApprovedByUserName { get; set; }
    /// <summary>
    /// Time of the second approval. It stays null when NeedsSecondApproval is false.
    /// </summary>
    public DateTimeOffset? SecondApprovedAt { get; set; }

    /// <summary>Từ ngưỡng trở lên thì phải qua hai người.</summary>
    public bool NeedsSecondApproval { get; set; }

    /// <summary>Vai đơn tại lúc ghi. Null khi đơn không liên quan ủy quyền.</summary>
    public FranchiseOrderRole? OrderRole { get; set; }

    /// <summary>Nhãn tiếng Việt của vai đơn.</summary>
    public string OrderRoleName { get; set; }

    /// <summary>Giá gốc, nếu có giảm trừ.</summary>
    public decimal? BaseAmount { get; set; }

    /// <summary>Giá gốc này có phải số chính thức hay chỉ là số tạm.</summary>
    public bool BaseIsOfficial { get; set; }

    /// <summary>Diễn giải của giá gốc.</summary>
    public string BaseLabel { get; set; }

    /// <summary>Loại trả cước tại thời điểm ghi.</summary>
    public int? PayFeeTypeAtEvent { get; set; }
    /// <summary>
    /// Display name for PayFeeTypeAtEvent.
    /// </summary>
    public string? PayFeeTypeAtEventName { get; set; }
}

/// <summary>Kết quả tìm kiếm bút toán — kèm số dư.</summary>
public class FranchiseWalletEntrySearchResult : SmartTableResult<FranchiseWalletEntryItem>
{
    /// <summary>
    /// This is the balance of the whole account, regardless of the search filter.
    /// </summary>
    public decimal Balance { get; set; }

    /// <summary>Tiền chờ duyệt. Không nhập vào số dư.</summary>
    public decimal ProvisionalTotal { get; set; }

    /// <summary>
    /// Posted sum restricted to the rows matching the current filter. It can differ from Balance
    /// when the filter narrows the rows.
    /// </summary>
    public decimal PostedTotalInFilter { get; set; }

    /// <summary>
    /// Pending sum restricted to the current filter. Like ProvisionalTotal, it is never added to
    /// any balance.
    /// </summary>
    public decimal ProvisionalTotalInFilter { get; set; }

    /// <summary>200 for a result, 403 when the caller has no wallet in scope.</summary>
    public int Code { get; set; } = 200;

    public string? Message { get; set; }

    /// <summary>Takes over the paging of the search over the ledger rows (Items carry the mapped rows).</summary>
    [Newtonsoft.Json.JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public SmartTableResult<FranchiseWalletEntry> SmartTableResult
    {
        get => new() { TotalRecord = TotalRecord, NumberOfPages = NumberOfPages, From = From, To = To, LastPage = LastPage };
        set
        {
            TotalRecord = value.TotalRecord;
            NumberOfPages = value.NumberOfPages;
            From = value.From;
            To = value.To;
            LastPage = value.LastPage;
        }
    }
}

/// <summary>Tổng số dư theo một nhà mạng.</summary>
public class FranchiseWalletSummaryItem
{
    public int AgencyId { get; set; }

    public string AgencyName { get; set; } = string.Empty;

    public DateTimeOffset? From { get; set; }

    public DateTimeOffset? To { get; set; }

    /// <summary>Tổng các bút toán hợp lệ trong kỳ.</summary>
    public decimal Balance { get; set; }

    /// <summary>Tổng bút toán chờ duyệt trong kỳ — không gộp vào Balance.</summary>
    public decimal ProvisionalTotal { get; set; }

    /// <summary>Tổng điều chỉnh chờ duyệt trên tài khoản này.</summary>
    public decimal PendingAdjustmentTotal { get; set; }

    /// <summary>
    /// Totals broken down by entry code for this agency and range.
    /// </summary>
    public System.Collections.Generic.List<FranchiseWalletTypeTotal> Totals { get; set; } = new System.Collections.Generic.List<FranchiseWalletTypeTotal>();

    public bool IsFranchise { get; set; }
    public bool WalletEnabled { get; set; }
    /// <summary>
    /// The wallet settings here are nullable, while FranchiseWalletEnabledItem holds them as plain
    /// values.
    /// </summary>
    public decimal? MinBalance { get; set; }
    public decimal? WarningThreshold { get; set; }
    public decimal? HoldAmount { get; set; }
    public decimal? WithdrawMin { get; set; }
    public int? WithdrawPerDay { get; set; }

    /// <summary>Tiền được rút sau khi trừ phần giữ.</summary>
    public decimal? MaxWithdrawable { get; set; }

    /// <summary>Số dư thấp hơn mốc cảnh báo.</summary>
    public bool BelowWarning { get; set; }
    public string BankLabel { get; set; }
}

/// <summary>Trạng thái bật ví của một tài khoản.</summary>
public class FranchiseWalletEnabledItem
{
    public int WalletId { get; set; }
    public int AgencyId { get; set; }
    public int AgencyType { get; set; }
    public string AgencyCode { get; set; } = string.Empty;
    public string AgencyName { get; set; } = string.Empty;
    public bool AlreadyEnabled { get; set; }
    public DateTimeOffset? EnabledAt { get; set; }
    public string EnabledByUserName { get; set; }
    public bool BlockOutbound { get; set; }

    public decimal MinBalance { get; set; }
    public decimal WarningThreshold { get; set; }
    public decimal WithdrawMin { get; set; }
    public int WithdrawPerDay { get; set; }
}

/// <summary>Một dòng trong màn quản lý toàn bộ ví — mọi nhà mạng, bật hay chưa.</summary>
public class FranchiseWalletListItem
{
    public int AgencyId { get; set; }
    public string AgencyCode { get; set; } = string.Empty;
    public string AgencyName { get; set; } = string.Empty;
    public int AgencyType { get; set; }
    public string AgencyTypeName { get; set; } = string.Empty;

    /// <summary>Chưa có ví nghĩa là chưa bật.</summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// WalletId is null exactly when no wallet exists. That matches IsActive being false.
    /// </summary>
    public int? WalletId { get; set; }
    public decimal Balance { get; set; }
    public decimal ProvisionalTotal { get; set; }
    public int EntryCount { get; set; }
    /// <summary>
    /// This counts pending adjustments. FranchiseWalletSummaryItem.PendingAdjustmentTotal gives the
    /// amount instead.
    /// </summary>
    public int PendingAdjustmentCount { get; set; }
    public DateTimeOffset? LastEventAt { get; set; }
    public DateTimeOffset? EnabledAt { get; set; }
    public string EnabledByUserName { get; set; }
    public decimal? MinBalance { get; set; }
    public decimal? WarningThreshold { get; set; }
    public decimal? WithdrawMin { get; set; }
    public int? WithdrawPerDay { get; set; }

    public decimal? HoldAmount { get; set; }
    public bool BlockOutbound { get; set; }

    // Tài khoản ngân hàng nhận tiền rút của nhà mạng.
    public string BankAccountNo { get; set; }
    public string BankName { get; set; }
    public string BankHolder { get; set; }
    public string VirtualAccountNo { get; set; }

    /// <summary>Số dư hiện tại thấp hơn mốc cảnh báo.</summary>
    public bool BelowWarning { get; set; }
}

/// <summary>Một lần thay đổi cấu hình ví.</summary>
public class FranchiseWalletConfigChangeItem
{
    public int Id { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
    public string ChangedByUserName { get; set; } = string.Empty;

    /// <summary>Các trường đổi — "Cảnh báo dưới: 3tr → 0".</summary>
    public string Changes { get; set; } = string.Empty;
}

/// <summary>Dự báo thu — không ghi sổ.</summary>
public class FranchiseOrderForecastItem
{
    public int OrderId { get; set; }
    public string? OrderCode { get; set; }

    /// <summary>Các dòng dự báo.</summary>
    public List<FranchiseOrderForecastLineItem> Lines { get; set; } = new List<FranchiseOrderForecastLineItem>();

    /// <summary>
    /// Total and GrossMargin are forecasts only and are never posted to the ledger. Agencies splits
    /// the same figures by agency.
    /// </summary>
    public decimal Total { get; set; }
    public decimal GrossMargin { get; set; }

    /// <summary>true: số dựa vào phí tạm tính.</summary>
    public bool BasedOnProvisionalFee { get; set; }

    /// <summary>Việc phải xử lý trước khi đối chiếu được, nếu có.</summary>
    public List<string> Issues { get; set; } = new List<string>();

    /// <summary>Tổng dự báo theo từng đại lý.</summary>
    public List<FranchiseOrderForecastAgencyItem> Agencies { get; set; } = new List<FranchiseOrderForecastAgencyItem>();
}

/// <summary>
/// One agency's share of an order forecast.
/// </summary>
public class FranchiseOrderForecastAgencyItem
{
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public decimal Total { get; set; }
    public decimal GrossMargin { get; set; }

    /// <summary>Net of the agency's forecast lines.</summary>
    public decimal Net { get; set; }

    /// <summary>Number of the agency's forecast lines.</summary>
    public int Lines { get; set; }
}

/// <summary>Mâu thuẫn số liệu so với sổ cái.</summary>
public class FranchiseLedgerIssueItem
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string? OrderCode { get; set; }
    public string Message { get; set; } = string.Empty;
    public string IssueKindName { get; set; } = string.Empty;
    /// <summary>
    /// The same issue can be detected more than once. SeenCount and LastSeenAt record repeats
    /// instead of new rows.
    /// </summary>
    public int SeenCount { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    /// <summary>
    /// This is a plain int code. IssueKindName carries its display label.
    /// </summary>
    public int IssueKind { get; set; }
    public int? AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public bool IsResolved { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}

/// <summary>Đại lý đứng tên một khách hàng.</summary>
public class CustomerOwnerAgencyItem
{
    public int CustomerId { get; set; }
    public int? OwnerAgencyId { get; set; }
    public string OwnerAgencyName { get; set; }
    public bool CanEdit { get; set; }
    /// <summary>
    /// These are the agencies that can be chosen when CanEdit is true.
    /// </summary>
    public List<InternalPriceAgencyOption> Options { get; set; } = new List<InternalPriceAgencyOption>();
}

/// <summary>Kết quả đồng bộ sổ từ mức hiện tại của một đơn.</summary>
public class FranchiseLedgerReconcileItem
{
    public int OrderId { get; set; }
    /// <summary>
    /// These counters report what a single reconcile of the order did. Entries and Issues carry the
    /// matching details.
    /// </summary>
    public int InsertedCount { get; set; }
    public int ChangedCount { get; set; }
    public int IssueCount { get; set; }
    public List<FranchiseWalletEntryItem> Entries { get; set; } = new List<FranchiseWalletEntryItem>();
    public List<string> Issues { get; set; } = new List<string>();
}

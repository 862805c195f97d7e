/*
 * Declares the franchise wallet contract: a user-id access lookup and an approval threshold, then
 * actor-scoped queries and commands over wallet entries, manual adjustments, ledger issues, wallet
 * configuration, order forecasts and customer ownership. Every actor-scoped member except
 * SearchEntriesAsync wraps its payload in InternalPriceResult. Adjustments are created first, then
 * approved or rejected by their long entry id.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Ví tin cậy cho đại lý nhượng quyền. Mọi thao tác tiền đều là bút toán append-only; truy vấn/cảnh
    /// báo trả về như cục bộ. Mọi call site bỏ qua nó khi không có TrustedLedger, tính toán giá giữ y hệt.
    /// </summary>
    public interface IFranchiseWalletService
    {
        /// <summary>
        /// Keyed by a bare user id rather than an InternalPriceActor, and the access object comes
        /// back unwrapped.
        /// </summary>
        Task<FranchiseWalletAccess> GetAccessAsync(int userId);
        /// <summary>
        /// Takes no parameters at all, and the decimal comes back without a result wrapper.
        /// </summary>
        Task<decimal> DualApprovalThresholdAsync();
        Task<FranchiseWalletEntrySearchResult> SearchEntriesAsync(SmartTableParam param, InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseWalletEntryItem>> GetEntryAsync(long id, InternalPriceActor actor);
        /// <summary>
        /// agencyId, from and to are all nullable; these bounds are DateTimeOffset, unlike the
        /// DateTime bounds of ListIssuesAsync.
        /// </summary>
        Task<InternalPriceResult<FranchiseWalletSummaryItem>> GetSummaryAsync(int? agencyId, DateTimeOffset? from, DateTimeOffset? to, InternalPriceActor actor);
        Task<InternalPriceResult<List<FranchiseWalletListItem>>> ListWalletsAsync(InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseWalletEnabledItem>> EnableWalletAsync(FranchiseWalletEnableModel model, InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseWalletEntryItem>> CreateAdjustmentAsync(FranchiseAdjustmentCreateModel model, InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseWalletEntryItem>> ApproveAdjustmentAsync(long id, InternalPriceActor actor);
        /// <summary>
        /// Unlike approval, rejection carries a model alongside the entry id.
        /// </summary>
        Task<InternalPriceResult<FranchiseWalletEntryItem>> RejectAdjustmentAsync(long id, FranchiseAdjustmentRejectModel model, InternalPriceActor actor);
        /// <summary>
        /// Only the actor is required; by default includeResolved is false and kind, agency and
        /// dates are unset.
        /// </summary>
        Task<InternalPriceResult<List<FranchiseLedgerIssueItem>>> ListIssuesAsync(InternalPriceActor actor, FranchiseLedgerIssueKind? kind = null, int? agencyId = null, bool includeResolved = false, DateTime? from = null, DateTime? to = null);
        /// <summary>
        /// Configuration is addressed by agencyId, the same key ListWalletConfigChangesAsync reads
        /// changes by.
        /// </summary>
        Task<InternalPriceResult<int>> UpdateWalletConfigAsync(int agencyId, FranchiseWalletConfigModel model, InternalPriceActor actor);
        Task<InternalPriceResult<List<FranchiseWalletConfigChangeItem>>> ListWalletConfigChangesAsync(int agencyId, InternalPriceActor actor);
        /// <summary>
        /// Forecast and reconcile both work on one order id rather than on an agency.
        /// </summary>
        Task<InternalPriceResult<FranchiseOrderForecastItem>> ForecastOrderAsync(int orderId, InternalPriceActor actor);
        Task<InternalPriceResult<FranchiseLedgerReconcileItem>> ReconcileOrderAsync(int orderId, InternalPriceActor actor);
        Task<InternalPriceResult<CustomerOwnerAgencyItem>> GetCustomerOwnerAsync(int customerId, InternalPriceActor actor);
        /// <summary>
        /// Lookup and update are both keyed by customer id and return the same item type.
        /// </summary>
        Task<InternalPriceResult<CustomerOwnerAgencyItem>> SetCustomerOwnerAsync(int customerId, CustomerOwnerAgencyModel model, InternalPriceActor actor);
    }
}

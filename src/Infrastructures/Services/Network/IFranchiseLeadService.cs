/*
 * Declares three asynchronous contracts: one for franchise leads, one for the per-order ledger
 * behind agency wallets, and one for the store that reads and writes ledger state. Lead members
 * take a FranchiseLeadActor beside their payload, so who acts travels with every call. Ledger and
 * store members often accept a FranchiseLedgerScope. In the store that scope defaults to null
 * wherever it appears, except in LockWalletAsync, which requires one. The PayFeeType alias names a
 * nested enum so ValidateOrderPaymentAsync can use it unqualified.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using PayFeeType = Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Search, export and backlog all take the same SmartTableParam, so one table filter shape serves
/// listing, file output and the backlog view.
/// </summary>
public interface IFranchiseLeadService
{
    Task<SmartTableResult<FranchiseLeadItem>> SearchAsync(SmartTableParam param, FranchiseLeadActor actor);

    Task<FranchiseLeadDetailItem> GetByIdAsync(int id, FranchiseLeadActor actor);

    Task<List<FranchiseLeadHistoryItem>> GetHistoryAsync(int id, FranchiseLeadActor actor);

    Task<FranchiseLeadResult> CreateAsync(FranchiseLeadCreateModel model, FranchiseLeadActor actor);

    Task<FranchiseLeadResult> UpdateAsync(FranchiseLeadModel model, FranchiseLeadActor actor);

    Task<FranchiseLeadResult> UpdateStatusAsync(FranchiseLeadStatusModel model, FranchiseLeadActor actor);

    Task<FranchiseLeadResult> AssignAsync(FranchiseLeadAssignModel model, FranchiseLeadActor actor);

    /// <summary>
    /// Bulk assignment returns its own FranchiseLeadAssignManyResult, while single-lead writes
    /// share FranchiseLeadResult.
    /// </summary>
    Task<FranchiseLeadAssignManyResult> AssignManyAsync(FranchiseLeadAssignManyModel model,
        FranchiseLeadActor actor);

    /// <summary>
    /// The only lead member with no actor parameter.
    /// </summary>
    Task<List<FranchiseLeadAssigneeItem>> GetAssigneesAsync();

    Task<FranchiseLeadFileResult> ExportAsync(SmartTableParam param, FranchiseLeadActor actor);

    Task<FranchiseLeadBacklogItem> GetBacklogAsync(SmartTableParam param, FranchiseLeadActor actor);

    Task<List<FranchiseLeadTimelineItem>> GetStatusTimelineAsync(FranchiseLeadTimelineModel model,
        FranchiseLeadActor actor);
}
/// <summary>
/// Ledger operations addressed by order id or agency id, with operator details passed in by the
/// caller.
/// </summary>
public interface IFranchiseLedgerService
{
    Task StampOrderAsync(int orderId, int creatorUserId);

    Task OnOrderEventAsync(int orderId, WalletEventType eventType, int operatorUserId, string operatorUserName,
        int operatorAgencyId);

    /// <summary>
    /// Same as the overload above plus a FranchiseLedgerScope, for callers that already hold one.
    /// </summary>
    Task OnOrderEventAsync(int orderId, WalletEventType eventType, int operatorUserId, string operatorUserName,
        int operatorAgencyId, FranchiseLedgerScope scope);

    Task<FranchiseLedgerRunResult> ReconcileOrderAsync(int orderId);

    Task<FranchiseLedgerRunResult> RecheckAsync();

    /// <summary>
    /// Shares its name and signature with the store member below.
    /// </summary>
    Task<bool> IsPriceVersionUsedAsync(int versionId);

    Task<HashSet<int>> LoadWalletEnabledAgencyIdsAsync();

    Task<bool> IsWalletInvolvedAsync(int orderId, int operatorAgencyId);

    Task<bool> IsFranchiseAgencyAsync(int agencyId);

    Task<FranchiseWalletHolder> ResolveWalletHolderAsync(int userId);

    Task<DateTime?> LoadStartDateAsync();

    /// <summary>
    /// The caller passes its own order update as a Func&lt;Task&gt;, so the implementation decides
    /// when, relative to its own work, that delegate is awaited.
    /// </summary>
    Task<FranchiseOutboundCheck> OutboundToAgencyAsync(FranchiseOutboundRequest request, FranchiseLedgerScope scope,
        Func<Task> applyOrder);

    Task<FranchiseOutboundCheck> CheckInboundByDeliveryAgencyAsync(int orderId, int scannerAgencyId,
        FranchiseLedgerScope scope);

    /// <summary>
    /// collectedAmount is nullable, so a call can carry no amount; requireWhenPrompted is a
    /// separate flag on the same check.
    /// </summary>
    Task<FranchisePickupCollect> CheckCollectedAtPickupAsync(int orderId, int pickerAgencyId, decimal? collectedAmount,
        bool requireWhenPrompted);

    Task RecordCollectedAtPickupAsync(int orderId, decimal amount);

    /// <summary>
    /// Takes many order ids at once and returns a read-only map with int keys, so prompts for a
    /// batch come back in one call.
    /// </summary>
    Task<IReadOnlyDictionary<int, PickupCollectPrompt>> GetPickupCollectPromptsAsync(IReadOnlyCollection<int> orderIds,
        int pickerAgencyId);

    /// <summary>
    /// Returns a string, not a bool, so the outcome is carried as text.
    /// </summary>
    Task<string> ValidateOrderPaymentAsync(int customerId, int creatorUserId, PayFeeType payFeeType, decimal collectAmount, decimal provisionalFee);

    Task<FranchiseOfficialFeeLock> LockOfficialFeeAtInboundAsync(int orderId, int scannerAgencyId,
        int? actualWeightGram, FranchiseLedgerScope scope);

    Task LockOfficialFeeAtReturnAsync(int orderId, FranchiseLedgerScope scope);

    /// <summary>
    /// Both this and PreviewSenderPayoutAsync return FranchiseSenderPayout; the preview takes no
    /// operator or scope and its debts list defaults to null.
    /// </summary>
    Task<FranchiseSenderPayout> ApplyCustomerReconciledAsync(int orderId, IReadOnlyList<FranchiseReturnFeeDebt> debts,
        decimal expectedPayout, int operatorUserId, string operatorUserName, FranchiseLedgerScope scope);

    Task<FranchiseSenderPayout> PreviewSenderPayoutAsync(int orderId,
        IReadOnlyList<FranchiseReturnFeeDebt> debts = null);

    Task<FranchiseOrderForecast> ForecastAsync(int orderId);

    /// <summary>
    /// Accepts any sequence of agency ids; scope is optional here.
    /// </summary>
    Task WarnLowBalanceAsync(IEnumerable<int> agencyIds, FranchiseLedgerScope scope = null);
}
/// <summary>
/// Persistence contract for the ledger, mostly stamp, load and lock operations keyed by order or
/// agency id.
/// </summary>
public interface IFranchiseLedgerStore
{
    Task<FranchiseLedgerOrderSnapshot> LoadOrderAsync(int orderId, FranchiseLedgerScope scope = null);

    Task<List<FranchiseWalletEntry>> LoadEntriesAsync(int orderId, FranchiseLedgerScope scope = null);

    Task<HashSet<int>> LoadWalletEnabledAgencyIdsAsync();

    /// <summary>
    /// The set of franchise agency ids is supplied by the caller as a read-only set.
    /// </summary>
    Task<bool> IsFranchiseInvolvedAsync(int orderId, int operatorAgencyId, IReadOnlySet<int> franchiseAgencyIds,
        FranchiseLedgerScope scope = null);

    Task<bool> HasLadaHubInboundAsync(int orderId, FranchiseLedgerScope scope = null);

    Task<Dictionary<int, int>> LoadUserAgencyIdsAsync(IEnumerable<int> userIds, FranchiseLedgerScope scope = null);

    Task<int?> LoadCustomerOwnerAgencyIdAsync(int customerId, FranchiseLedgerScope scope = null);

    Task<Dictionary<int, AgencyType>> LoadAgencyTypesAsync(IEnumerable<int> agencyIds,
        FranchiseLedgerScope scope = null);

    Task StampDeliveryAssignedAsync(int orderId, int agencyId, FranchiseLedgerScope scope = null);

    Task ClearDeliveryAssignedAsync(int orderId, FranchiseLedgerScope scope = null);

    Task<int?> ResolveRouteIdAsync(int sourceWardId, int destWardId, FranchiseLedgerScope scope = null);

    Task<InternalPriceLedgerPriceSource> LoadPriceSourceAsync(FranchiseLedgerScope scope = null);

    Task StampOrderAsync(int orderId, int? sellerAgencyId, int? createdAgencyId, int? purchasePriceVersionId,
        int? priceRouteId, FranchiseLedgerScope scope = null);

    Task StampCashierAgenciesAsync(int orderId, int? codCashierAgencyId, int? sourceFeeCashierAgencyId,
        int? destFeeCashierAgencyId, FranchiseLedgerScope scope = null);

    Task StampSourceFeeCollectedAsync(int orderId, decimal amount, FranchiseLedgerScope scope = null);

    /// <summary>
    /// Returns an int, unlike the other Stamp members, which return a plain Task.
    /// </summary>
    Task<int> MarkFranchiseHeldAsync(int orderId, FranchiseHeldParts parts, FranchiseLedgerScope scope = null);

    Task StampCodBelowFeeHoldAsync(int orderId, bool hold, FranchiseLedgerScope scope = null);

    /// <summary>
    /// Returns a bool, and the time is passed in as a DateTimeOffset argument together with the fee
    /// source.
    /// </summary>
    Task<bool> LockOfficialFeeAsync(int orderId, decimal officialFee, int? chargeWeightGram, OfficialFeeSource source,
        DateTimeOffset at, FranchiseLedgerScope scope = null);

    /// <summary>
    /// The only store member whose scope parameter has no default.
    /// </summary>
    Task<FranchiseWalletLocked> LockWalletAsync(int agencyId, FranchiseLedgerScope scope);

    Task SavePlanAsync(FranchiseLedgerPlan plan, string actorUserName, DateTimeOffset now,
        FranchiseLedgerScope scope = null);

    /// <summary>
    /// resolveOthers defaults to true, agencyId to null, and kind to
    /// default(FranchiseLedgerIssueKind), the enum's zero value.
    /// </summary>
    Task<int> SyncIssuesAsync(int orderId, string orderCode, IReadOnlyCollection<string> messages,
        DateTimeOffset now, bool resolveOthers = true, FranchiseLedgerScope scope = null,
        FranchiseLedgerIssueKind kind = default, int? agencyId = null);

    /// <summary>
    /// Single-message form with a required kind and no scope parameter.
    /// </summary>
    Task AppendIssueAsync(int orderId, string orderCode, string message, FranchiseLedgerIssueKind kind,
        DateTimeOffset now);

    /// <summary>
    /// Takes a start time, a collection of franchise agency ids and an int limit.
    /// </summary>
    Task<List<int>> FindRecheckOrderIdsAsync(DateTimeOffset since, IReadOnlyCollection<int> franchiseAgencyIds,
        int limit);

    Task<bool> IsPriceVersionUsedAsync(int versionId);

    Task<FranchiseWalletBalance> LoadWalletBalanceAsync(int agencyId, FranchiseLedgerScope scope = null);

    /// <summary>
    /// Keyed by walletId, while LoadWalletBalanceAsync above is keyed by agencyId.
    /// </summary>
    Task<bool> TryMarkLowBalanceNotifiedAsync(int walletId, DateTimeOffset now);
}

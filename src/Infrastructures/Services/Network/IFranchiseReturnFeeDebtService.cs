/*
 * Return-fee debts for franchise orders: searching, settling outside a slip, and a slip life cycle
 * of plan, reserve, release and apply completed.
 */
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore.Storage;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchiseReturnFeeDebtService
{
    Task<InternalPriceResult<List<FranchiseReturnFeeDebtItem>>> SearchAsync(int? agencyId, int? customerId,
        FranchiseReturnFeeDebtStatus? status, InternalPriceActor actor);

    /// <summary>
    /// Debt entries are addressed by a long id, not an int.
    /// </summary>
    Task<InternalPriceResult<FranchiseReturnFeeDebtItem>> SettleOutsideAsync(long entryId,
        FranchiseReturnFeeDebtSettleModel model, InternalPriceActor actor);

    Task<FranchiseSlipPlan> PlanSlipAsync(int customerId, IReadOnlyCollection<int> orderIds);

    Task ReserveForSlipAsync(int slipId, FranchiseSlipPlan plan);

    Task ReleaseSlipAsync(int slipId);

    /// <summary>
    /// Takes an IDbContextTransaction from the caller, together with per-detail approved amounts as
    /// (DetailId, ApprovedAmount) tuples.
    /// </summary>
    Task ApplySlipCompletedAsync(int slipId, IReadOnlyList<(int DetailId, decimal ApprovedAmount)> details,
        IDbContextTransaction transaction, int userId, string userName);

    /// <summary>
    /// Narrows a given set of order ids to a HashSet of ids.
    /// </summary>
    Task<HashSet<int>> FindFranchiseSellerOrderIdsAsync(IReadOnlyCollection<int> orderIds);

    Task<List<FranchiseReturnFeeDebtItem>> ListBySlipAsync(int slipId);
}

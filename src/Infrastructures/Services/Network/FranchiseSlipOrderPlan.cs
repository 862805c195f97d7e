using System.Collections.Generic;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// One entry per order: AppliedFee, the Offset taken against Debts, and NetAmount.
    /// </summary>
    public sealed record FranchiseSlipOrderPlan(
        int OrderId,
        decimal AppliedFee,
        decimal Offset,
        decimal NetAmount,
        IReadOnlyList<FranchiseReturnFeeDebt> Debts)
    {
        /// <summary>Nợ cước hoàn giữ cho đơn này trong phiên.</summary>
        public IReadOnlyList<FranchiseReturnFeeDebt> ReservedDebts => Debts;

        /// <summary>Cước của đơn lúc lập phiên, đối chiếu lại khi duyệt.</summary>
        public decimal BookedFeeTotal => AppliedFee;
    }

    public sealed class FranchiseSlipPlan
    {
        /// <summary>
        /// Sums Offset across every order in Orders; yields 0 when there are no orders, so callers
        /// need not check IsEmpty first.
        /// </summary>
        public decimal TotalOffset => System.Linq.Enumerable.Sum(Orders.Values, o => o.Offset);

        public bool IsEmpty => Orders.Count == 0;
        // 주문별로 묶여 오프셋·순금액이 결정되므로 주문을 키로 둔다.
        public Dictionary<int, FranchiseSlipOrderPlan> Orders { get; } = new();
    }
}

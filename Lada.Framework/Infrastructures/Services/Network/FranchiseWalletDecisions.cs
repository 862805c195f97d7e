namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Whether an order may leave the agency given its wallet: Available is balance less hold, Missing
/// what the order needs beyond it. WouldBlock marks a shortfall; Allowed is false when the
/// shortfall blocks (the wallet blocks outbound) or the order's payment is not acceptable.
/// </summary>
public sealed record FranchiseOutboundDecision(
    bool Allowed, bool WouldBlock, decimal Required, decimal Available, decimal Missing, string? Reason);

/// <summary>Whether a withdrawal may be made, and the most that may be withdrawn now.</summary>
public sealed record FranchiseWithdrawDecision(bool Allowed, string? Reason, decimal MaxWithdrawable);

/// <summary>Outcome of one approval of a manual wallet line.</summary>
public enum FranchiseAdjustmentDecision
{
    Rejected = 0,
    /// <summary>First of two approvals recorded; the line stays pending.</summary>
    FirstApproved = 1,
    /// <summary>Fully approved: the line is posted.</summary>
    Approved = 2
}

/// <summary>A return-fee debt of a sender that a payout can offset.</summary>
public sealed record FranchiseReturnFeeDebt(int OrderId, string OrderCode, int AgencyId, decimal Amount, long EntryId);

/// <summary>
/// What the sender is paid back for an order: collected amount less fee and COD fee, less the
/// return-fee debts offset against it.
/// </summary>
public sealed record FranchiseSenderPayout(decimal Amount, decimal Fee, decimal CodFee, decimal DebtOffset)
{
    public IReadOnlyList<FranchiseReturnFeeDebt> OffsetDebts { get; init; } = [];
}

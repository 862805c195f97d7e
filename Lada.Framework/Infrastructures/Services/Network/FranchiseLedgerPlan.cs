using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>A new status for an existing ledger entry.</summary>
public sealed record FranchiseLedgerStatusChange(FranchiseWalletEntry Entry, WalletEntryStatus NewStatus);

/// <summary>
/// What one ledger run changes for an order: entries to insert, statuses to move, amounts to
/// recompute, cashiers to restamp, reversals to link to their originals once those have ids, the
/// issues found, and what the sender is paid back.
/// </summary>
public sealed class FranchiseLedgerPlan
{
    public List<FranchiseWalletEntry> Inserts { get; } = [];
    public List<FranchiseLedgerStatusChange> StatusChanges { get; } = [];
    public List<FranchiseWalletEntry> Recalculations { get; } = [];
    public List<FranchiseWalletEntry> CashierUpdates { get; } = [];
    public List<(FranchiseWalletEntry Reversal, FranchiseWalletEntry Original)> ReversalLinks { get; } = [];
    public List<string> Issues { get; } = [];
    public FranchiseSenderPayout? SenderPayout { get; set; }

    public bool IsEmpty =>
        Inserts.Count == 0 && StatusChanges.Count == 0 && Recalculations.Count == 0
        && CashierUpdates.Count == 0 && ReversalLinks.Count == 0;
}

/// <summary>
/// Whether the picker must type the amount collected from the sender at pickup, the amount
/// suggested, the most that may be entered and a note for the driver.
/// </summary>
public sealed record PickupCollectPrompt(bool Required, decimal? Suggested, decimal? Max, string? Note)
{
    public static readonly PickupCollectPrompt None = new(false, null, null, null);
}

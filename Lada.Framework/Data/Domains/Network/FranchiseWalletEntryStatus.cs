namespace Lada.Framework.Data.Domains.Network;

/// <summary>The wallet entry statuses under the names some readers use.</summary>
public static class FranchiseWalletEntryStatus
{
    /// <summary>An entry that counts in the balance.</summary>
    public const WalletEntryStatus Active = WalletEntryStatus.Posted;
    public const WalletEntryStatus Cancelled = WalletEntryStatus.Cancelled;
    public const WalletEntryStatus Reconciled = WalletEntryStatus.Reconciled;
}

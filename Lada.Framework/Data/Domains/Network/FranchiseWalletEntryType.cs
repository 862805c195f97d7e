namespace Lada.Framework.Data.Domains.Network;

/// <summary>The wallet entry types under the name the return-fee debt book uses.</summary>
public static class FranchiseWalletEntryType
{
    public const WalletEntryType ReturnFeeDebt = WalletEntryType.ReturnFeeDebt;
}

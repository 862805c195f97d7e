using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Sổ ví nhượng quyền: mã và tên loại bút toán, bút toán nào tính vào số dư, ngày theo giờ Việt Nam.
/// </summary>
public static partial class FranchiseLedgerPlanner
{
    public static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    private static readonly IReadOnlyDictionary<WalletEntryType, string> Codes = new Dictionary<WalletEntryType, string>
    {
        [WalletEntryType.TopUp] = "NAP",
        [WalletEntryType.Withdrawal] = "RUT",
        [WalletEntryType.WithdrawalRequested] = "RUT-YC",
        [WalletEntryType.RedrawRejected] = "RUT-HOAN",
        [WalletEntryType.Adjustment] = "DC",
        [WalletEntryType.Settlement] = "QT",
        [WalletEntryType.SettlementReversal] = "QT-DAO",
        [WalletEntryType.Transfer] = "CK",
        [WalletEntryType.CodCollection] = "COD",
        [WalletEntryType.FeeCollection] = "THU-CUOC",
        [WalletEntryType.CodCollectionReturn] = "COD-HOAN",
        [WalletEntryType.FeeCollectionReturn] = "CUOC-HOAN",
        [WalletEntryType.ReverseCodCost] = "THU-LAY",
        [WalletEntryType.ReverseFeeCost] = "CUOC-NGUOC",
        [WalletEntryType.ShippingFee] = "CUOC",
        [WalletEntryType.SaleToCustomer] = "BAN",
        [WalletEntryType.StampInfo] = "TEM",
        [WalletEntryType.ReceivableBuild] = "CONG-NO",
        [WalletEntryType.ReturnFeeDebt] = "NO-CUOC-HOAN",
    };

    /// <summary>Short code of an entry type, shown on statements and in entry codes.</summary>
    public static string EntryCode(WalletEntryType type) =>
        Codes.TryGetValue(type, out var code) ? code : type.ToString().ToUpperInvariant();

    /// <summary>Vietnamese name of an entry type.</summary>
    public static string EntryName(WalletEntryType type) => EnumHelper.GetDescription(type);

    /// <summary>
    /// An entry counts in the balance once it is confirmed or posted (or past posting: settled, reconciled,
    /// invoiced, withdrawn, adjusted), unless it is deleted or only informational.
    /// </summary>
    public static bool CountsInBalance(FranchiseWalletEntry e) =>
        !e.IsDeleted && !e.IsInformational
        && e.Status is WalletEntryStatus.Posted or WalletEntryStatus.Confirmed or WalletEntryStatus.Settled or WalletEntryStatus.Withdrawn
            or WalletEntryStatus.Adjusted or WalletEntryStatus.Reconciled or WalletEntryStatus.Invoiced;

    /// <summary>The calendar date of a moment in Vietnam time.</summary>
    public static DateTime VnDate(DateTimeOffset at) => at.ToOffset(VietnamOffset).Date;
}

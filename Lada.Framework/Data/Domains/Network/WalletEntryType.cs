/*
 * Lists the kinds of franchise wallet entries. These cover top-ups and withdrawals, adjustments,
 * settlements and their reversals, transfers, COD and fee collections with their return
 * counterparts, and other charges and debts. Values start at 1, so the default 0 names no type,
 * and Nap shares TopUp's value.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Loại bút toán ví nhượng quyền.</summary>
public enum WalletEntryType
{
    [Description("Nạp tiền")]
    TopUp = 1,
    [Description("Rút tiền")]
    Withdrawal = 2,
    /// <summary>
    /// WithdrawalRequested and RedrawRejected are distinct from Withdrawal, so a request and its
    /// refusal each get their own entry type.
    /// </summary>
    [Description("Yêu cầu rút")]
    WithdrawalRequested = 3,
    [Description("Hoàn lệnh rút bị từ chối")]
    RedrawRejected = 4,
    [Description("Điều chỉnh")]
    Adjustment = 5,
    [Description("Quyết toán")]
    Settlement = 6,
    [Description("Đảo quyết toán")]
    SettlementReversal = 7,
    [Description("Chuyển khoản")]
    Transfer = 8,
    [Description("Thu hộ COD")]
    CodCollection = 9,
    [Description("Thu cước")]
    FeeCollection = 10,
    [Description("COD đơn hoàn")]
    CodCollectionReturn = 11,
    [Description("Cước đơn hoàn")]
    FeeCollectionReturn = 12,
    [Description("Số thu khi lấy")]
    ReverseCodCost = 13,
    [Description("Cước chiều ngược")]
    ReverseFeeCost = 14,
    [Description("Cước vận chuyển")]
    ShippingFee = 15,
    [Description("Bán cho khách")]
    SaleToCustomer = 16,
    [Description("Tem")]
    StampInfo = 17,
    [Description("Công nợ phải thu")]
    ReceivableBuild = 18,
    [Description("Nợ cước trả hàng")]
    ReturnFeeDebt = 19,

    /// <summary>Nạp: the top-up under its Vietnamese name.</summary>
    Nap = TopUp
}

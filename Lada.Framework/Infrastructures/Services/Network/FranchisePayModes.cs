using Lada.Framework.Data.Domains.Network;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>How the order's pay-fee type reads on the franchise wallet.</summary>
public static class FranchisePayModes
{
    /// <summary>
    /// The receiver's types (and a fee deducted from the COD) are paid at the delivery end. The
    /// sender's cash types are collected at pickup when the seller is a wallet office, else paid
    /// to Lada as usual. Transfer, online, company and debt types are the seller's own billing:
    /// with a wallet seller its wallet pays the carriage.
    /// </summary>
    public static FranchisePayMode FromPayFeeType(PayFeeType payFeeType, bool sellerIsWallet) => payFeeType switch
    {
        PayFeeType.Dest or PayFeeType.DestCashierSource or PayFeeType.CodDeductFee or PayFeeType.CodPayFeeReceiver
            or PayFeeType.ReceiverPaysCarriage or PayFeeType.ReceiverPaysCarriageAndCod => FranchisePayMode.ReceiverPays,
        PayFeeType.Transfer or PayFeeType.Online or PayFeeType.ExternalPayFee or PayFeeType.ArOrderFee
            or PayFeeType.ByCompany => sellerIsWallet ? FranchisePayMode.SenderPaysFromWallet : FranchisePayMode.SenderPaysNow,
        _ => sellerIsWallet ? FranchisePayMode.CollectAtPickup : FranchisePayMode.SenderPaysNow,
    };

    /// <summary>Only a fee collected at pickup is held by the picking office.</summary>
    public static bool HoldsAtPickup(FranchisePayMode mode) => mode == FranchisePayMode.CollectAtPickup;

    /// <summary>The fee is paid at the delivery end (by the receiver or out of the COD).</summary>
    public static bool PaidAtDelivery(FranchisePayMode mode) => mode == FranchisePayMode.ReceiverPays;
}

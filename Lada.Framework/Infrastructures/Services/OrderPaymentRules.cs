using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Rules on how an order's carriage is paid: what a franchise order may use, and the amount a
/// franchise office types in when it collects the fee from the sender at pickup.
/// </summary>
public static partial class OrderPaymentRules
{
    /// <summary>
    /// Checks the way a franchise order pays its carriage; null when it is valid, else the reason.
    /// Paying from the wallet needs a wallet seller. A fee paid at the delivery end is settled out
    /// of the COD, so a COD below the fee is refused. <paramref name="chargeKnown"/> tells whether
    /// <paramref name="fee"/> is the official fee or still the provisional one.
    /// </summary>
    public static string? ValidateFranchisePayment(
        FranchisePayMode mode, bool sellerIsWallet, decimal collectAmount, decimal fee, bool chargeKnown)
    {
        var feeName = chargeKnown ? "cước chính thức" : "cước tạm tính";
        if (mode == FranchisePayMode.SenderPaysFromWallet && !sellerIsWallet)
        {
            return "Trừ cước vào ví chỉ dùng được khi bên bán là bưu cục đã bật ví.";
        }

        if (collectAmount < 0)
        {
            return "Tiền thu hộ không được âm.";
        }

        if (mode == FranchisePayMode.ReceiverPays && collectAmount > 0 && collectAmount < fee)
        {
            return $"Tiền thu hộ {Money(collectAmount)} thấp hơn {feeName} {Money(fee)} — cước trả ở đầu nhận được trừ vào tiền thu hộ nên thu hộ không được thấp hơn cước.";
        }

        return null;
    }

    /// <summary>What the sender is taken to have paid at pickup when nothing was typed in: its own part of the fee, else the whole fee.</summary>
    public static decimal DefaultCollectedAtPickup(FranchisePayMode mode, decimal sourceFee, decimal totalFee) =>
        FranchisePayModes.HoldsAtPickup(mode) ? (sourceFee > 0 ? sourceFee : totalFee) : 0m;

    /// <summary>The amount collected at pickup lies between 0 and the fee of the order.</summary>
    public static string? ValidateCollectedAtPickup(decimal collected, decimal totalFee)
    {
        if (collected < 0)
        {
            return "Số tiền đã thu của người gửi không được âm.";
        }

        if (collected > totalFee)
        {
            return $"Số tiền đã thu {Money(collected)} lớn hơn cước của đơn {Money(totalFee)}.";
        }

        return decimal.Round(collected, 0) != collected ? "Số tiền đã thu phải là số đồng chẵn." : null;
    }

    /// <summary>
    /// Whether the picking office must type in the amount collected from the sender: only a wallet
    /// office picking an order whose fee is collected at pickup, created on or after the wallet
    /// start. The suggestion is what was already recorded, else the sender's part of the fee.
    /// </summary>
    public static PickupCollectPrompt DecidePickupCollect(
        bool pickerIsFranchise, bool applies, FranchisePayMode mode,
        decimal totalFee, decimal sourceFee, decimal? sourceFeeCollectedAmount)
    {
        if (!pickerIsFranchise || !applies || !FranchisePayModes.HoldsAtPickup(mode) || totalFee <= 0)
        {
            return PickupCollectPrompt.None;
        }

        var suggested = sourceFeeCollectedAmount ?? DefaultCollectedAtPickup(mode, sourceFee, totalFee);
        return new PickupCollectPrompt(true, suggested, totalFee,
            $"Người gửi trả cước — nhập số tiền đã thu của người gửi (tối đa {Money(totalFee)}).");
    }

    private static string Money(decimal v) => v.ToString("#,##0", CultureInfo.GetCultureInfo("vi-VN")) + " đ";
}

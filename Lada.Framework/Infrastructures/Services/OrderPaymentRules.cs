using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Rules on how an order's carriage is paid, shared by order entry, dispatch, cash collection and
/// the franchise ledger. Each Validate... method returns null when the input is acceptable, else
/// the Vietnamese message shown to the user.
/// </summary>
public static class OrderPaymentRules
{
    /// <summary>
    /// The pay-fee types the collection flow still handles (OrderFinService collects these and no
    /// other); every other value is kept only for old orders.
    /// </summary>
    private static readonly HashSet<PayFeeType> ActivePayFeeTypes = new()
    {
        PayFeeType.SenderPayShip,
        PayFeeType.Receiver,
        PayFeeType.Transfer,
        PayFeeType.SenderPayFullAll,
        PayFeeType.ExternalPayFee,
    };

    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    private static string Money(decimal amount) => amount.ToString("#,##0", Vi) + " đ";

    public static bool IsRetiredPayFeeType(PayFeeType type) => !ActivePayFeeTypes.Contains(type);

    /// <summary>
    /// A retired type may stay on an order that already has it (current equals requested), but may
    /// not be newly chosen.
    /// </summary>
    public static string? ValidateRetiredPayFeeType(PayFeeType requested, PayFeeType? current = null)
    {
        if (!IsRetiredPayFeeType(requested) || (current.HasValue && current.Value == requested))
        {
            return null;
        }
        return $"Hình thức trả cước \"{requested.GetDescription()}\" đã ngừng sử dụng, vui lòng chọn hình thức khác.";
    }

    /// <summary>
    /// True while the customer has still to pay the carriage in the app (ExternalPayFee, fee due,
    /// nothing collected yet): such an order is not dispatched.
    /// </summary>
    public static bool IsAwaitingAppPayment(OrderFin? fin)
    {
        if (fin == null || fin.PayFeeType != PayFeeType.ExternalPayFee)
        {
            return false;
        }
        var notCollected = fin.SourceFeeCollectedTime == null
            && fin.SourceFeeStage is OrderFeeStage.None or OrderFeeStage.NotCollectedYet or OrderFeeStage.Pending;
        return notCollected && fin.TotalFee > 0;
    }

    /// <summary>
    /// Checks a franchise order's way of paying against its money. The wallet can only be charged
    /// when the seller's office runs one; when the receiver pays, the amount collected on delivery
    /// must cover the carriage (else the order is held as "thu dưới cước"). Until the official fee
    /// is locked (chargeKnown false) the check runs on the provisional fee.
    /// </summary>
    public static string? ValidateFranchisePayment(
        FranchisePayMode mode, bool sellerIsWallet, decimal collectAmount, decimal fee, bool chargeKnown)
    {
        if (mode == FranchisePayMode.SenderPaysFromWallet && !sellerIsWallet)
        {
            return "Bưu cục bán chưa bật ví — không trừ cước vào ví được, chọn hình thức trả cước khác.";
        }
        if (mode == FranchisePayMode.ReceiverPays && collectAmount > 0 && collectAmount < fee)
        {
            var feeName = chargeKnown ? "cước chính thức" : "cước tạm tính";
            return $"Tiền thu hộ {Money(collectAmount)} thấp hơn {feeName} {Money(fee)}: " +
                   "tăng tiền thu hộ hoặc chọn người gửi trả cước.";
        }
        return null;
    }

    /// <summary>The modes in which the picker takes the carriage from the sender.</summary>
    private static bool CollectsAtPickup(FranchisePayMode mode)
        => mode is FranchisePayMode.SenderPaysNow or FranchisePayMode.CollectAtPickup;

    /// <summary>
    /// What the picker takes from the sender when nothing was typed in: the source part of the fee
    /// when the order has one, else the whole fee; nothing in modes not paid at pickup.
    /// </summary>
    public static decimal DefaultCollectedAtPickup(FranchisePayMode mode, decimal sourceFee, decimal totalFee)
    {
        if (!CollectsAtPickup(mode))
        {
            return 0m;
        }
        return sourceFee > 0 ? sourceFee : totalFee;
    }

    /// <summary>The amount collected at pickup may be neither negative nor above the total fee.</summary>
    public static string? ValidateCollectedAtPickup(decimal collected, decimal totalFee)
    {
        if (collected < 0)
        {
            return "Số tiền đã thu của người gửi không được âm.";
        }
        if (collected > totalFee)
        {
            return $"Số tiền đã thu {Money(collected)} lớn hơn tổng cước {Money(totalFee)}.";
        }
        return null;
    }

    /// <summary>
    /// Whether the driver of a franchise office must type the amount taken from the sender: only
    /// for an office picking up, from the start date on, in a mode paid at pickup, and while no
    /// amount has been recorded yet.
    /// </summary>
    public static PickupCollectPrompt DecidePickupCollect(
        bool pickerIsFranchise, bool applies, FranchisePayMode mode,
        decimal totalFee, decimal sourceFee, decimal? sourceFeeCollectedAmount)
    {
        if (!pickerIsFranchise || !applies || !CollectsAtPickup(mode))
        {
            return PickupCollectPrompt.None;
        }
        var suggested = sourceFeeCollectedAmount ?? DefaultCollectedAtPickup(mode, sourceFee, totalFee);
        if (sourceFeeCollectedAmount.HasValue)
        {
            return new PickupCollectPrompt(false, suggested, totalFee,
                $"Đã ghi nhận thu {Money(sourceFeeCollectedAmount.Value)} của người gửi.");
        }
        return new PickupCollectPrompt(true, suggested, totalFee,
            $"Người gửi trả cước — nhập số tiền đã thu (gợi ý {Money(suggested)}, tối đa {Money(totalFee)}).");
    }
}

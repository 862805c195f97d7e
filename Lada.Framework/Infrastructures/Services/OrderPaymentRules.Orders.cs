using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Infrastructures.Helpers;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// The order side of the payment rules: which pay-fee types may still be chosen, and when an order
/// waits for the customer to pay in the app. The franchise rules are in OrderPaymentRules.cs.
/// </summary>
public static partial class OrderPaymentRules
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

    public static bool IsRetiredPayFeeType(PayFeeType type) => !ActivePayFeeTypes.Contains(type);

    /// <summary>
    /// A retired type may stay on an order that already has it (current equals requested), but may
    /// not be newly chosen. Null when the type is accepted, else the message shown.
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
}

using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// The order fee rules that need no price list: chargeable weight, COD fee, fixed-price goods and
/// the split of the total between the payers.
/// </summary>
public interface IOrderFinCalculationService
{
    /// <summary>
    /// Chargeable grams of <paramref name="quantity"/> pieces: per piece the larger of the actual
    /// grams and the volumetric grams (length × width × height in mm ÷ 6000), times the quantity.
    /// </summary>
    decimal CalculateChargeableWeight(decimal weightGram, int lengthMm, int widthMm, int heightMm, int quantity);

    /// <summary>Phí thu hộ: CodFeeRate × the collect amount when it exceeds CodFeeThreshold.</summary>
    decimal CalculateCodFee(decimal collectAmount);

    /// <summary>The route fee an order is charged: 0 when the goods category has a fixed price.</summary>
    decimal ResolveFee(bool isFixedPrice, decimal fee);

    /// <summary>
    /// The split of <paramref name="totalFee"/> for the pay type; <paramref name="sourceFee"/> is
    /// the sender's share when both ends pay. Null for a pay type with no rule (None, All).
    /// </summary>
    FeeAllocation? AllocateByPayFeeType(PayFeeType payFeeType, decimal totalFee, decimal sourceFee);
}

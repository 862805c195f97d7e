/*
 * Computes the money figures of an order: chargeable weight from real and volumetric weight, a COD
 * fee from a configured threshold and rate, and the split of a total fee between sender, receiver,
 * transfer and COD deduction by payment type. Only the COD fee reads configuration; the other
 * methods are plain arithmetic on their arguments.
 */
using Lada.Framework.Infrastructures.Services.Fees;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services;

public class OrderFinCalculationService : IOrderFinCalculationService
{
    /// <summary>
    /// The weight calculation keeps the constant divisor; a different VolumetricDivisor in
    /// FeeConfig is only reported by the price-table tools.
    /// </summary>
    public const decimal VolumetricDivisor = 6000m;

    /// <summary>
    /// Queried for CodFeeThreshold and CodFeeRate on every CalculateCodFee call; nothing is cached
    /// here.
    /// </summary>
    private readonly IFeeConfigProvider _config;

    public OrderFinCalculationService(IFeeConfigProvider config)
    {
        _config = config;
    }

    /// <summary>
    /// Takes the larger of the real weight (a negative counts as 0) and the volumetric weight, per
    /// piece, then multiplies by quantity. For example, 300×200×100 mm gives 6,000,000 / 6000 =
    /// 1000, so 800 g over 2 pieces yields 2000. Any non-positive dimension drops the volumetric
    /// part.
    /// </summary>
    public decimal CalculateChargeableWeight(decimal weightGram, int lengthMm, int widthMm, int heightMm, int quantity)
    {
        if (quantity <= 0) return 0;
        var volumetric = lengthMm > 0 && widthMm > 0 && heightMm > 0
            ? Math.Round((decimal)lengthMm * widthMm * heightMm / VolumetricDivisor, 0, MidpointRounding.AwayFromZero)
            : 0;
        return Math.Max(Math.Max(weightGram, 0), volumetric) * quantity;
    }

    public decimal CalculateCodFee(decimal collectAmount)
    {
        if (collectAmount <= 0) return 0;
        var threshold = _config.GetValue("CodFeeThreshold");
        // The threshold is inclusive: an amount equal to it pays no fee.
        if (collectAmount <= threshold) return 0;
        var rate = _config.GetValue("CodFeeRate");
        // For example, 1,250,050 at a rate of 0.01 is 12,500.5, which rounds away from zero to
        // 12,501.
        return Math.Round(collectAmount * rate, 0, MidpointRounding.AwayFromZero);
    }

    public decimal ResolveFee(bool isFixedPrice, decimal fee) => isFixedPrice ? 0 : fee;

    public FeeAllocation? AllocateByPayFeeType(PayFeeType payFeeType, decimal totalFee, decimal sourceFee)
    {
        switch (payFeeType)
        {
            case PayFeeType.SenderPayShip:
            case PayFeeType.SenderPayFullAll:
            case PayFeeType.CollectFromSender:
                return new FeeAllocation { SourceFee = totalFee };
            case PayFeeType.Dest:
            case PayFeeType.DestCashierSource:
            case PayFeeType.ReceiverPaysCarriage:
            case PayFeeType.ReceiverPaysCarriageAndCod:
            case PayFeeType.CodPayFeeReceiver:
                return new FeeAllocation { DestFee = totalFee };
            // The sender's share is sourceFee clamped to 0..totalFee, and the receiver pays the
            // rest; a total of 100 with sourceFee 130 gives 100 and 0. A negative totalFee makes
            // Math.Clamp throw.
            case PayFeeType.Both:
                var source = Math.Clamp(sourceFee, 0, totalFee);
                return new FeeAllocation { SourceFee = source, DestFee = totalFee - source };
            case PayFeeType.Transfer:
            case PayFeeType.Online:
            case PayFeeType.ExternalPayFee:
            case PayFeeType.ArOrderFee:
            case PayFeeType.CollectionFee:
            case PayFeeType.ByCompany:
            case PayFeeType.Other:
                return new FeeAllocation { TransferFee = totalFee };
            case PayFeeType.CodDeductFee:
                return new FeeAllocation { DeductCodFee = totalFee };
            // Values not listed here return null, so callers must handle a missing allocation.
            default:
                return null;
        }
    }
}

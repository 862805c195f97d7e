/*
 * Recomputes an order's listed fee from the company price table with the same quote engine and fee
 * calculation used on orders. Callers can first derive a volumetric weight from the package
 * dimensions with VolumetricGram. They then pass a charge weight to RequoteAsync, which copies the
 * snapshot's financial fields into a quote request.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Fees;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Tính phí niêm yết cho thuế quán theo bảng giá CÔNG TY: cùng
/// <see cref="IFeeQuoteEngine"/>/<see cref="IOrderFinCalculationService"/> mà nhân viên thấy trên đơn,
/// chỉ khác bảng niêm yết.
/// </summary>
public sealed class OfficialFeeRequoter : IOfficialFeeRequoter
{
    private readonly IFeeQuoteEngine _feeQuote;
    private readonly IOrderFinCalculationService _finCalculation;

    public OfficialFeeRequoter(IFeeQuoteEngine feeQuote, IOrderFinCalculationService finCalculation)
    {
        _feeQuote = feeQuote;
        _finCalculation = finCalculation;
    }

    /// <summary>
    /// Actual weight is passed as 0, so the result comes from dimensions alone; quantity is raised
    /// to at least 1, and the int cast drops any fractional part.
    /// </summary>
    public int VolumetricGram(FranchiseLedgerPackage package)
        => (int)_finCalculation.CalculateChargeableWeight(0,
            package.LengthMm, package.WidthMm, package.HeightMm, Math.Max(1, package.Quantity));

    /// <summary>
    /// The supplied chargeWeightGram is used as the weight instead of any weight on the snapshot,
    /// and area surcharge resolution is turned off.
    /// </summary>
    public async Task<decimal?> RequoteAsync(FranchiseLedgerOrderSnapshot s, int chargeWeightGram)
    {
        var fin = s.Fin;
        var request = new OrderFeeCalculationRequest
        {
            CustomerId = s.Order.CustomerId,
            SourceWardId = s.SourceWardId,
            DestWardId = s.DestWardId,
            Weight = chargeWeightGram,
            CollectAmount = fin.CollectAmount,
            PayFeeType = fin.PayFeeType,
            PickupSubFee = fin.PickupSubFee,
            DeliverySubFee = fin.DeliverySubFee,
            InsuranceFee = fin.InsuranceFee,
            Discount = fin.Discount,
            SourceFee = fin.SourceFee,
            GoodsCategoryId = s.Order.GoodsCategoryId,
            ResolveAreaSurcharge = false,
        };
        var quote = await _feeQuote.QuoteAsync(request);
        var result = FeeQuoteMapper.ToCalculationResult(quote, request, _finCalculation);
        // Returns null rather than a number when the calculation does not succeed, so a failure
        // cannot be mistaken for a zero fee.
        return result.Result != Result.Success ? null : result.TotalFeeAfterVat;
    }
}

using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// Turns a quote into an order's fees: route fee and surcharges (BaseFee), the COD fee of the
/// collect amount, the sub-fees typed on the order, minus the discount; VAT is the part of that
/// total above total ÷ (1 + VatRate), since prices include VAT.
/// </summary>
public static class FeeQuoteMapper
{
    public static OrderFeeCalculationResult ToCalculationResult(FeeQuote quote, OrderFeeCalculationRequest request,
        IOrderFinCalculationService calculation)
    {
        var result = new OrderFeeCalculationResult { Lines = quote.Lines };
        if (quote.Result != Result.Success)
        {
            result.Result = quote.Result;
            result.Message = quote.Message;
            return result;
        }

        result.BaseFee = quote.RouteFee + quote.AreaSurcharge;
        result.GoodsAttributeFee = quote.Sum(FeeLineType.GoodsAttributeFee);
        result.CodFee = calculation.CalculateCodFee(request.CollectAmount);
        var total = result.BaseFee + result.GoodsAttributeFee + result.CodFee
                    + request.PickupSubFee + request.DeliverySubFee + request.InsuranceFee - request.Discount;
        if (total < 0) total = 0;
        result.TotalFeeAfterVat = total;
        result.TotalFeeBeforeVat = ExcludeVat(total, quote.VatRate);
        result.VatFee = total - result.TotalFeeBeforeVat;

        var allocation = calculation.AllocateByPayFeeType(request.PayFeeType, total, request.SourceFee);
        if (allocation != null)
        {
            result.SourceFee = allocation.SourceFee;
            result.DestFee = allocation.DestFee;
            result.TransferFee = allocation.TransferFee;
            result.DeductCodFee = allocation.DeductCodFee;
        }
        else
        {
            result.DestFee = total;
        }
        return result;
    }

    /// <summary>The amount without VAT, rounded to whole đồng: 108,000 at 8 % gives 100,000.</summary>
    public static decimal ExcludeVat(decimal amountWithVat, decimal vatRate)
        => vatRate <= 0 ? amountWithVat : Math.Round(amountWithVat / (1 + vatRate), 0, MidpointRounding.AwayFromZero);
}

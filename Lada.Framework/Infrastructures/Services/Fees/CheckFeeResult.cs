using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services.Fees;

/// <summary>
/// The fee check shown to staff: the route, weight, each part of the fee and the total with and
/// without VAT.
/// </summary>
public class CheckFeeResult : BaseResult
{
    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    public decimal DistanceKm { get; set; }
    public decimal ChargeWeight { get; set; }
    public decimal Fee { get; set; }
    public decimal AreaSurcharge { get; set; }
    public decimal CodFee { get; set; }
    public decimal VatFee { get; set; }
    public decimal TotalFeeBeforeVat { get; set; }
    public decimal TotalFee { get; set; }
    public List<FeeQuoteLine> Lines { get; set; } = new();
}

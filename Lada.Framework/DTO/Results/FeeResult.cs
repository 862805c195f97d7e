namespace Lada.Framework.DTO.Results;

/// <summary>
/// The route fee of a lookup (including the area surcharges when asked for).
/// </summary>
public class FeeResult : BaseResult
{
    public decimal Fee { get; set; }
    public int? RouteId { get; set; }
    public string? RouteName { get; set; }
    public decimal ChargeWeight { get; set; }
}

namespace Lada.Framework.Data.Constants;

/// <summary>
/// Partner codes carried on Order.PartnerCode; LAD marks the company's own orders.
/// </summary>
public static class OrderPartners
{
    public const string LAD = "LAD";
}

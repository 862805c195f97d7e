using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance.Quotations;

/// <summary>
/// A line of a price list: the price of a route, goods category and option for a weight range, for all customers (CustomerId 0) or one.
/// </summary>
public class Price : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public int RouteId { get; set; }
    public int? GoodsCategoryId { get; set; }
    public int? OptionId { get; set; }
    public int CustomerId { get; set; }
    public PriceType PriceType { get; set; }
    public int MinWeight { get; set; }
    public int MaxWeight { get; set; }
    public int StepWeight { get; set; }
    public decimal Value { get; set; }
    public int DisplayOrder { get; set; }
}

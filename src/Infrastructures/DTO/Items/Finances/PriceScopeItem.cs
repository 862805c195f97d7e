/*
 * Summarises one customer's price rows for a goods category, with a row count and whether the
 * scope is inherited.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class PriceScopeItem
{
    public int CustomerId { get; set; }
    public int? GoodsCategoryId { get; set; }
    public string GoodsCategoryName { get; set; } = "";
    public PriceType PriceType { get; set; }
    public int RowCount { get; set; }
    public bool IsInherited { get; set; }
}

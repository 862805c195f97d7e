using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Infrastructures.Services.Fees;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// One line of the fee quote an order was charged from. A skipped line was computed but not
/// charged; an informational line only explains another one. Basis says what the line was
/// computed from (e.g. the route name for RouteFee).
/// </summary>
public class OrderFeeLine : BaseEntityWithKey<int>
{
    public int OrderFinId { get; set; }
    public virtual OrderFin? OrderFin { get; set; }
    public FeeLineType FeeType { get; set; }
    public decimal Amount { get; set; }
    public string? Basis { get; set; }
    public bool IsSkipped { get; set; }
    public bool IsInformational { get; set; }
}

using Lada.Framework.Data.Domains.Orders;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

public partial class CustomerReconciliationSlipService
{
    /// <summary>
    /// The fee the slip settles for an order: its total fee when the fee is paid by transfer or
    /// taken out of the COD; a fee paid in cash at either end was settled with the cashier, so 0.
    /// </summary>
    private static decimal CalculateOrderFee(Order order)
    {
        var fin = order.OrderFin;
        if (fin == null)
        {
            return 0;
        }
        return fin.PayFeeType is PayFeeType.Transfer or PayFeeType.CodDeductFee ? fin.TotalFee : 0;
    }

    /// <summary>
    /// What the order adds to the slip: its COD less the fee settled on the slip; negative when
    /// the customer owes more fee than the COD collected.
    /// </summary>
    private static decimal CalculateOrderNetAmount(Order order)
    {
        return (order.OrderFin?.CollectAmount ?? 0) - CalculateOrderFee(order);
    }
}

/*
 * Holds the outcome of checking a cash collection request: either an error message, or the
 * accepted orders with their total split into a cash part and a transfer part. Inside the class,
 * only Fail and Ok set the properties.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>Pure parse of the cash/tien-mat collect request — no db, no time.</summary>
    public sealed class CashCollectPlan
    {
        public IReadOnlyList<CollectCashierOrderModel> Orders { get; private init; } = Array.Empty<CollectCashierOrderModel>();
        public string? Error { get; private init; }
        public decimal TotalAmount { get; private init; }
        public decimal CashAmount { get; private init; }
        public decimal TransferAmount { get; private init; }

        public bool IsValid => Error == null;

        public static CashCollectPlan Fail(string error) => new() { Error = error };

        public static CashCollectPlan Ok(IReadOnlyList<CollectCashierOrderModel> orders, decimal cashAmount)
        {
            // Each order adds source fee, destination fee and COD. For example, orders 10+5+100
            // and 20+0+0 give 135, so a cash amount of 35 leaves 100 to transfer, and cash above
            // the total gives a negative transfer.
            decimal total = orders.Sum(o => o.SourceFee + o.DestFee + o.CodAmount);
            return new CashCollectPlan
            {
                Orders = orders,
                TotalAmount = total,
                CashAmount = cashAmount,
                TransferAmount = total - cashAmount,
            };
        }
    }

}

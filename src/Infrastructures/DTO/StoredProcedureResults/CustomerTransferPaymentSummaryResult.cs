using System;
namespace Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults
{
    /// <summary>
    /// Một dòng của SP_SearchCustomersForTransferPayment: khách hàng có đơn chờ lập hóa đơn
    /// chuyển khoản. Every row repeats the whole match count in TotalRecord.
    /// </summary>
    public class CustomerTransferPaymentSummaryResult
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerAddress { get; set; }
        public int PendingOrderCount { get; set; }
        public decimal TotalPendingAmount { get; set; }
        public DateTimeOffset? OldestOrderDate { get; set; }
        public DateTimeOffset? LatestOrderDate { get; set; }
        public int? ManagerId { get; set; }
        public string ManagerName { get; set; }
        public bool CanCreateBill { get; set; }
        public int TotalRecord { get; set; }
    }
}

namespace Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults
{
    /// <summary>
    /// Một dòng của sp_GetReconciliableOrdersByCustomer: đơn của khách có thể đưa vào phiếu đối
    /// soát, với số tiền áp dụng. OrderStatus và PhysicalStatus là giá trị số của enum trạng thái.
    /// </summary>
    public class ReconciliableOrderSpResult
    {
        public int OrderId { get; set; }
        public string OrderCode { get; set; } = string.Empty;
        public string PartnerCode { get; set; } = string.Empty;
        public string CustomerCode { get; set; } = string.Empty;
        public decimal AppliedCodAmount { get; set; }
        public decimal AppliedFeeAmount { get; set; }
        public decimal NetAmount { get; set; }
        public DateTimeOffset? DeliveredDate { get; set; }
        public DateTimeOffset? CodCollectedDate { get; set; }
        public int OrderStatus { get; set; }
        public int PhysicalStatus { get; set; }
        public decimal ChargeWeight { get; set; }
        public decimal ShippingFee { get; set; }
        public string SenderAddress { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string SenderPhone { get; set; } = string.Empty;
        public string DeliveryAddress { get; set; } = string.Empty;
        public string ReceiverName { get; set; } = string.Empty;
        public string ReceiverPhone { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string ProductInfo { get; set; } = string.Empty;
    }
}

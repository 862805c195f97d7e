using System;
namespace Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults
{
    /// <summary>
    /// Một dòng của SP_GetTransferableOrdersByCustomer: đơn của khách có thể đưa vào hóa đơn
    /// chuyển khoản. Status and PhysicalStatus are the enums' numbers.
    /// </summary>
    public class TransferableOrderResult
    {
        public int OrderId { get; set; }
        public string OrderCode { get; set; }
        public DateTimeOffset? OrderCreatedTime { get; set; }
        public string SenderName { get; set; }
        public string SenderAddress { get; set; }
        public string SenderPhone { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverPhone { get; set; }
        public decimal TransferFeeAmount { get; set; }
        public int Status { get; set; }
        public int PhysicalStatus { get; set; }
        public string ProductInfo { get; set; }
    }
}

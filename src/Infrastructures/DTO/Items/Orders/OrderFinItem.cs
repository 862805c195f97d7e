/*
 * Holds an order's financial figures: charge weight, cashier ids, collect amount, payment type,
 * fee parts, stage labels and reconciliation values. TotalFee and PayFeeTypeStr are computed on
 * read rather than stored.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderFinItem : BaseItem<int>
    {
        public int ChargeWeight { get; set; }
        
        public int SourceFeeCashierId { get; set; }
        
        public int DestFeeCashierId { get; set; }

        public decimal CollectAmount { get; set; }
        
        public OrderFinEnum.PayFeeType PayFeeType { get; set; }
        public string PayFeeTypeStr => PayFeeType.GetDescription();

        public decimal Fee { get; set; }
        public decimal Discount { get; set; }
        public decimal CodFee { get; set; } 
        public decimal GoodsAttributeFee { get; set; }
        /// <summary>
        /// TotalFee is recomputed on each read and leaves out SourceFee, DestFee, ReturnFee and
        /// InsuranceFee. For example, Fee 30000 + GoodsAttributeFee 5000 + CodFee 10000 +
        /// PickupSubFee 0 + DeliverySubFee 2000 - Discount 7000 = 40000. A Discount larger than the
        /// sum of the rest makes the total negative.
        /// </summary>
        public decimal TotalFee => Fee + GoodsAttributeFee + CodFee + PickupSubFee + DeliverySubFee - Discount;

        public string? SourceFeeStage { get; set; } = string.Empty;
        public decimal SourceFee { get; set; }
        public string? DestFeeStage { get; set; } = string.Empty;
        public decimal DestFee { get; set; }
        public decimal ReturnFee { get; set; }
        public decimal InsuranceFee { get; set; }
        public decimal PickupSubFee { get; set; }
        public decimal DeliverySubFee { get; set; }
        public bool CodIncludeFee { get; set; } = true;
        public decimal? SourceFeeCollectedAmount { get; set; }
        public decimal ReconciliationAmount { get; set; }
    }
}

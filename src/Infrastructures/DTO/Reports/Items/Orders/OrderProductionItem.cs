using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders
{
    /// <summary>
    /// Item báo cáo sản lượng giao nhận theo ngày
    /// </summary>
    public class OrderProductionItem
    {
        public DateTime OrderDate { get; set; }
        /// <summary>
        /// DateTime.MinValue marks the total row and shows the label instead of a date.
        /// </summary>
        public string OrderDateStr => OrderDate == DateTime.MinValue ? "TỔNG CỘNG" : OrderDate.ToString("dd/MM/yyyy");

        // Tổng đơn trong ngày
        public int TotalOrders { get; set; }

        // Các nhóm trạng thái theo Enum OrderStatus
        public int WaitPickup { get; set; }
        public int Picking { get; set; }
        public int PickupFailed { get; set; }
        public int InTransit { get; set; }
        public int Delivering { get; set; }
        public int Delivered { get; set; }
        public int DeliveryFailed { get; set; }
        public int Cancelled { get; set; }
        public int LostOrDamaged { get; set; }

        // Tổng vật lý
        public int InStorage { get; set; }

        public bool IsTotalRow => OrderDate == DateTime.MinValue;

        // Computed groups mapping
        public int TotalInProgress => WaitPickup + Picking + InTransit + Delivering;
        /// <summary>
        /// Cancelled and LostOrDamaged sit in no group, so the groups need not add up to
        /// TotalOrders.
        /// </summary>
        public int TotalFailed => PickupFailed + DeliveryFailed;
        public int TotalCompleted => Delivered;
        /// <summary>
        /// Unrounded percentage, e.g. 2 of 3 gives 66.666...; 0 orders gives 0.
        /// </summary>
        public decimal SuccessRate => TotalOrders > 0 ? (decimal)TotalCompleted / TotalOrders * 100 : 0;
    }
}

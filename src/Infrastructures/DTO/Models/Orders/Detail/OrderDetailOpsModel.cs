/*
 * Carries an order's operational state: its status, physical status and direction, and the
 * assigned PIC. Each enum has a read-only text property that EnumHelper.GetDescription computes
 * again on every read.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    /// <summary>
    /// PIC, xử lý bưu gửi, ghi chú hệ...
    /// </summary>
    public class OrderDetailOpsModel
    {
        public int Id { get; set; }
        public OrderStatus Status { get; set; }
        public string StatusStr => EnumHelper.GetDescription(Status);
        public OrderPhysicalStatus PhysicalStatus { get; set; }
        public string PhysicalStatusStr => EnumHelper.GetDescription(PhysicalStatus);
        public string? StatusContent { get; set; }
        public OrderDirection OrderDirection { get; set; }
        public string OrderDirectionStr => EnumHelper.GetDescription(OrderDirection);

        public int PicId { get; set; }
        /// <summary>
        /// Because the property is required, every object initializer must set it. MaxLength(64)
        /// applies only where validation runs.
        /// </summary>
        [MaxLength(64)]
        public required string PicUserName { get; set; }

    }
}

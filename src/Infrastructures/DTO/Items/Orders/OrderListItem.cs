/*
 * Holds one order as a list row: code, status, physical status and direction with their
 * description text, Pic id and user name, note, and customer and sale ids with their names.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderListItem : BaseItem<int>
    {
        public string? Code { get; set; }
        public OrderStatus Status { get; set; }
        /// <summary>
        /// Each Str property is computed on every read from its enum through GetDescription, so
        /// only Status, PhysicalStatus and OrderDirection need to be set.
        /// </summary>
        public string StatusStr => Status.GetDescription();
        public OrderPhysicalStatus PhysicalStatus { get; set; }
        public string PhysicalStatusStr => PhysicalStatus.GetDescription();
        public string? StatusContent { get; set; }
        public OrderDirection OrderDirection { get; set; }
        public string OrderDirectionStr => OrderDirection.GetDescription();

        public int PicId { get; set; }
        public string? PicUserName { get; set; }
        public string? Note { get; set; }

        public int CustomerId { get; set; }
        /// <summary>
        /// These name fields hold the customer and sale names as text.
        /// </summary>
        public string? CustomerFullName { get; set; }
        public string? CustomerUserName { get; set; }
        public int SaleId { get; set; }
        public string? SaleFullName { get; set; }
        public string? SaleUserName { get; set; }
    }
}

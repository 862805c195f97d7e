/*
 * Carries an order's operational state: status, physical status and direction with description
 * text, Pic id and user name, and pickup and delivery notes. It also records the agencies expected
 * and actually used for pickup, delivery and return, plus a display order and a CanCancel flag.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderOpsItem: BaseItem<int>
    {
        public OrderStatus Status { get; set; }
        public string StatusStr => Status.GetDescription();
        public OrderPhysicalStatus PhysicalStatus { get; set; }
        public string PhysicalStatusStr => PhysicalStatus.GetDescription();
        public string? StatusContent { get; set; }
        public OrderDirection OrderDirection { get; set; }
        public string OrderDirectionStr => OrderDirection.GetDescription();

        public int PicId { get; set; }

        /// <summary>
        /// MaxLength is a DataAnnotations limit that only rejects longer names where model
        /// validation runs; OrderTrackItem caps its PicUserName at 32 instead.
        /// </summary>
        [MaxLength(64)]
        public string? PicUserName { get; set; }

        public string? PickupNote { get; set; }
        public string? DeliveryNote { get; set; }

        public int AgencyId { get; set; }
        public string AgencyName { get; set; }

        public int ExpectAgencyPickupId { get; set; }
        public string ExpectAgencyPickupName { get; set; }

        public int ExpectAgencyDeliveryId { get; set; }
        public string ExpectAgencyDeliveryName { get; set; }
        public int ExpectAgencyReturnId { get; set; }

        public string ExpectAgencyReturnName { get; set; }

        public int AgencyPickedupId { get; set; }
        public int AgencyDeliveredId { get; set; }
        public int AgencyReturnedId { get; set; }
        /// <summary>
        /// default! on an int? leaves the value null, so these two stay null until assigned, unlike
        /// the int agency ids above, which default to 0.
        /// </summary>
        public int? AgencyDeliveryAssignedId { get; set; } = default!;
        public int? ReturnAgencyPlannedId { get; set; } = default!;
        public int DisplayOrder { get; set; }

        public bool CanCancel { get; set; }
    }
}

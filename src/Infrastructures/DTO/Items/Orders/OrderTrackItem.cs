/*
 * Records one entry in an order's track history, keyed by a Guid. It holds the action and track
 * type with description text, data before and after, Pic, agency and contact phone, and the
 * order's code and id.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderTrackItem : BaseItem<Guid>
    {
        [MaxLength(32)]
        public string OrderCode { get; set; }
        [MaxLength(256)]
        public string Name { get; set; }
        public TrackActionType TrackActionType { get; set; }
        public string TrackActionTypeStr => TrackActionType.GetDescription();

        /// <summary>
        /// DataBefore and DataAfter are capped at 1024 characters by MaxLength, which only takes
        /// effect where validation runs.
        /// </summary>
        [MaxLength(1024)]
        public string DataBefore { get; set; }
        [MaxLength(1024)]
        public string DataAfter { get; set; }
        public OrderTrackType OrderTrackType { get; set; }
        public string OrderTrackTypeStr => OrderTrackType.GetDescription();
        public int? PicId { get; set; }

        [MaxLength(32)]
        public string? PicUserName { get; set; }
        public int? AgencyId { get; set; }
        [MaxLength(256)]
        public string AgencyName { get; set; } = string.Empty;
        [MaxLength(1024)]
        public string PhoneContact { get; set; }
        public int OrderId { get; set; }
    }
}

/*
 * Carries one entry of an order's track history on top of BaseModel<Guid>. An entry holds the
 * action type and its description text, the source, the data before and after, the PIC and agency
 * involved, and the owning order.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    public class OrderDetailTrackModel : BaseModel<Guid>
    {
        public TrackActionType TrackActionType { get; set; }
        /// <summary>
        /// Computed from TrackActionType on every read, so it has no setter.
        /// </summary>
        public string? TrackActionTypeStr => EnumHelper.GetDescription(TrackActionType);
        public string? Name { get; set; }

        public ActionSource ActionSource { get; set; }
        public string? DataBefore { get; set; }
        public string? DataAfter { get; set; }
        public OrderTrackType OrderTrackType { get; set; }

        public int? PicId { get; set; }
        public string? PicUserName { get; set; }

        public int? AgencyId { get; set; }
        /// <summary>
        /// Defaults to an empty string, so it stays non-null even when AgencyId is null.
        /// </summary>
        public string AgencyName { get; set; } = string.Empty;

        public string? PhoneContact { get; set; }

        public int OrderId { get; set; }
    }
}

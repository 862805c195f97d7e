/*
 * Holds one tracking entry for an order, keyed by a Guid through BaseModel. It records the action,
 * its source, the track type and the transit state.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    public class OrderTrackModel : BaseModel<Guid>
    {
        public int OrderId { get; set; }
        public string OrderCode { get; set; }
        public TrackActionType TrackActionType { get; set; }
        public string Name { get; set; }
        public ActionSource ActionSource { get; set; }
        public OrderTrackType OrderTrackType { get; set; }
        /// <summary>
        /// Nullable, so an entry can have no staff member or agency.
        /// </summary>
        public int? PicId { get; set; }
        public int? AgencyId { get; set; }
        public string PhoneContact { get; set; }
        /// <summary>
        /// These three default to empty strings, while OrderCode, Name and PhoneContact stay null
        /// unless set.
        /// </summary>
        public string PicUserName { get; set; } = string.Empty;
        public string DataBefore { get; set; } = string.Empty;
        public string DataAfter { get; set; } = string.Empty;
        public TransitStatus TransitStatus { get; set; }

    }
}

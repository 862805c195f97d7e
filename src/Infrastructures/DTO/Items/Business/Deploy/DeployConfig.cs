/*
 * Describes one kind of deploy step for orders: which address to show, which order and physical
 * statuses qualify, which physical status and tracking action result, and which agency and
 * direction filters apply. A second small record pairs an address id with optional coordinates and
 * a numeric source code.
 */
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy
{
    public class DeployTypeConfig
    {
        public AddressType DisplayAddressType { get; set; }
        public OrderPhysicalStatus TargetPhysicalStatus { get; set; }
        public TrackActionType TrackAction { get; set; }
        /// <summary>
        /// Both status lists start empty rather than null, so code can enumerate them without a
        /// null check.
        /// </summary>
        public List<OrderStatus> ValidStatuses { get; set; } = new();
        public List<OrderPhysicalStatus> ValidPhysicalStatuses { get; set; } = new();
        public string TrackMessageTemplate { get; set; } = string.Empty;
        public bool FilterByCurrentAgency { get; set; }
        public bool ExcludeSameAgencyDelivery { get; set; }
        /// <summary>
        /// Nullable, so a config can leave the direction unset while still setting the other
        /// filters.
        /// </summary>
        public OrderDirection? RequiredDirection { get; set; }
        public bool RequireMatchingReturnAgency { get; set; }
        public bool RequireMatchingDeliveryAgency { get; set; }
        public bool UseAddressLevelPriorityOrderSort { get; set; }
    }

    public class AddressCoordItem
    {
        public int     Id        { get; set; }
        /// <summary>
        /// Lat and Long are nullable, so an address with no known coordinates can still be carried
        /// with its Id and CoordSource.
        /// </summary>
        public double? Lat       { get; set; }
        public double? Long      { get; set; }
        public int     CoordSource { get; set; }
    }

}

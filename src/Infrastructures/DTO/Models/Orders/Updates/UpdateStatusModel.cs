/*
 * Requests a new logical and physical status for one order at once. It records the user and agency
 * behind the change, and sets the track action, track type and source used to log it.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Updates
{
    public class UpdateStatusModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public OrderStatus NewStatus { get; set; }
        public OrderPhysicalStatus NewPhysicalStatus { get; set; }
        public int UpdatedBy { get; set; }
        public string UpdatedByUserName { get; set; }
        public int UpdatedByAgencyId { get; set; }
        public TrackActionType TrackActionType {get;set;}
        public OrderTrackType OrderTrackType {get;set;}
        public ActionSource ActionSource {get;set;}
    }
}

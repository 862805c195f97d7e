/*
 * Describes one media file of an order with an OrderTrackId Guid, the track action type, URL,
 * caption, track name, creator and times.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderMediaItem
    {
        public Guid Id { get; set; }
        public int DisplayOrder { get; set; }
        public Guid OrderTrackId {get; set;}
        public TrackActionType TrackActionType { get; set; }
        /// <summary>
        /// This returns an empty string when TrackActionType holds its default value and the
        /// description otherwise; OrderTrackItem calls GetDescription with no such check.
        /// </summary>
        public string TrackActionTypeStr => TrackActionType != default ? TrackActionType.GetDescription() : string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Caption { get; set; } = string.Empty;
        public string TrackName { get; set; } = string.Empty;
        public string CreatedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? TrackTime { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
    }
}

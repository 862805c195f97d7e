/*
 * Sums, in whole minutes, how long one chat staff member spent in each presence state, alongside
 * their current status, working hours text and open conversation count.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    public class ChatPresenceDurationItem
    {
        public int            StaffId          { get; set; }
        public string         StaffName        { get; set; } = string.Empty;
        public ChatAgentStatus EffectiveStatus { get; set; }
        public string         EffectiveStatusStr { get; set; } = string.Empty;
        public bool           HasOwnWorkingHours { get; set; }
        public string         WorkingHoursText   { get; set; } = string.Empty;
        public int            AvailableMinutes { get; set; }
        public int            BusyMinutes      { get; set; }
        public int            AwayMinutes      { get; set; }
        public int            OnLeaveMinutes   { get; set; }
        public int            SuspendedMinutes { get; set; }
        /// <summary>
        /// Each counter is set separately; nothing here checks that LoggedMinutes equals or bounds
        /// the per-state minutes.
        /// </summary>
        public int            LoggedMinutes    { get; set; }
        public int            OpenConversationCount { get; set; }
    }
}

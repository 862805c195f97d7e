/*
 * Gives one chat staff member's presence: effective and self-chosen status with display text,
 * working hours, leave and suspension limits and end times, and whether they can receive new
 * customers. Each status enum is paired with a separately set string.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    public class ChatAgentPresenceItem
    {
        public int            StaffId                { get; set; }
        public string         StaffName              { get; set; } = string.Empty;
        public ChatAgentStatus EffectiveStatus       { get; set; }
        public string         EffectiveStatusStr     { get; set; } = string.Empty;
        /// <summary>
        /// SelfStatus starts as ChatAgentStatus.Online, while EffectiveStatus keeps the enum's
        /// default value until assigned.
        /// </summary>
        public ChatAgentStatus SelfStatus            { get; set; } = ChatAgentStatus.Online;
        public string         SelfStatusStr          { get; set; } = string.Empty;
        public string         Note                   { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty array, so an unset item lists no working days instead of null.
        /// </summary>
        public int[]          WorkingDays            { get; set; } = System.Array.Empty<int>();
        public string         SuspendedNote          { get; set; } = string.Empty;
        public bool           CanReceiveNewCustomer  { get; set; }
        /// <summary>True nếu nhân viên tự có khung giờ làm (giờ + ngày trong tuần);
        /// false = dùng khung chung công ty. Hiển thị/forecast dùng đúng khung này.</summary>
        public bool           HasOwnWorkingHours     { get; set; }
        /// <summary>
        /// WorkStart, WorkEnd, BreakStart and BreakEnd have no initializer, so they are null until
        /// assigned, unlike the other strings here.
        /// </summary>
        public string         WorkStart              { get; set; }
        public string         WorkEnd                { get; set; }
        public string         BreakStart             { get; set; }
        public string         BreakEnd               { get; set; }
        public string         WorkingHoursText       { get; set; } = string.Empty;
        public int            MaxSelfStatusMinutes   { get; set; }
        public System.DateTimeOffset? UntilTime      { get; set; }
        public System.DateTimeOffset? SuspendedUntil { get; set; }
        public int            MaxLeaveDays           { get; set; }
        public int            DelegateOnLeaveDays    { get; set; }
        /// <summary>
        /// Starts as a new ChatWorkingHoursItem, so it is not null on a freshly created item.
        /// </summary>
        public ChatWorkingHoursItem SuggestedWorkingHours { get; set; } = new();
    }
}

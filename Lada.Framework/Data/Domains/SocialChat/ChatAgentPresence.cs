/*
 * Keeps one staff member's chat availability. It holds a self-chosen status valid until an
 * optional time, an optional suspension with a note, and personal work and break hours with
 * working days and who last changed them.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A staff member's chat presence: chosen status, suspension and own working hours.</summary>
public class ChatAgentPresence : BaseEntityWithKey<int>
{
    public int StaffId { get; set; }
    public ChatAgentStatus SelfStatus { get; set; }
    public DateTimeOffset? UntilTime { get; set; }
    public string? Note { get; set; }
    public DateTimeOffset? SuspendedUntil { get; set; }
    public string? SuspendedNote { get; set; }
    /// <summary>
    /// Times are TimeSpan offsets within a day; all four are nullable, so a staff member may have
    /// no personal hours set.
    /// </summary>
    public TimeSpan? WorkStart { get; set; }
    public TimeSpan? WorkEnd { get; set; }
    public TimeSpan? BreakStart { get; set; }
    public TimeSpan? BreakEnd { get; set; }
    public string? WorkingDays { get; set; }
    public DateTimeOffset? WorkingHoursUpdatedAt { get; set; }
    public int? WorkingHoursUpdatedBy { get; set; }
}

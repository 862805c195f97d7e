/*
 * Carries one phone call record together with its lead follow-up: history and call ids, start,
 * answer and end times, the numbers and display names of caller, callee and final party, billing,
 * call type, lead status and note, a missed-call flag and the users involved.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

public class CallLogItem
{
    public int Id { get; set; }
    /// <summary>
    /// Most string properties default to an empty string rather than null.
    /// </summary>
    public string HistoryID { get; set; } = string.Empty;
    public string CallID { get; set; } = string.Empty;
    /// <summary>
    /// The three times are nullable and independent; IsMissedCall is a separate stored flag and is
    /// not computed from them.
    /// </summary>
    public DateTime? TimeStart { get; set; }
    public DateTime? TimeAnswered { get; set; }
    public DateTime? TimeEnd { get; set; }
    /// <summary>
    /// Duration is kept as text, so nothing here does arithmetic on it.
    /// </summary>
    public string Duration { get; set; } = string.Empty;
    public string ReasonTerminated { get; set; } = string.Empty;
    public string FromNo { get; set; } = string.Empty;
    public string ToNo { get; set; } = string.Empty;
    public string DialNo { get; set; } = string.Empty;
    public string FinalNumber { get; set; } = string.Empty;
    public decimal? BillCost { get; set; }
    public string BillName { get; set; } = string.Empty;
    public string FromType { get; set; } = string.Empty;
    public string ToType { get; set; } = string.Empty;
    public string FromDispName { get; set; } = string.Empty;
    public string ToDispName { get; set; } = string.Empty;
    public string FinalDN { get; set; } = string.Empty;
    public string FinalDispName { get; set; } = string.Empty;
    public string CallType { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to LeadStatus.New; LeadStatusStr is a plain settable string and does not follow
    /// changes to LeadStatus.
    /// </summary>
    public LeadStatus LeadStatus { get; set; } = LeadStatus.New;
    public string LeadStatusStr { get; set; } = string.Empty;
    public string StatusContent { get; set; } = string.Empty;
    public bool IsMissedCall { get; set; }
    /// <summary>
    /// Created and updated times are held as already formatted strings, not date values.
    /// </summary>
    public string CreatedTime { get; set; } = string.Empty;
    public string UpdatedTime { get; set; } = string.Empty;
    public int? UserId { get; set; }
    public string CreatedByUserName { get; set; } = string.Empty;
    public string UpdatedByUserName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}

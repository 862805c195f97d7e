/*
 * Holds one call record with its timing, parties, billing and the sales outcome staff attach to
 * it; the class has no logic, so every value stays exactly as whoever fills it set it.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A call of the switchboard (as its history export gives it), with its sales follow-up.
/// </summary>
public class CallLog : BaseEntityWithKey<int>
{
    public string? HistoryID { get; set; }
    public string? CallID { get; set; }
    /// <summary>
    /// Duration is kept as text, so nothing here guarantees it parses or agrees with TimeAnswered
    /// and TimeEnd.
    /// </summary>
    public string? Duration { get; set; }
    public DateTime? TimeStart { get; set; }
    /// <summary>
    /// TimeAnswered and TimeEnd are nullable, so a call that was never answered can leave them
    /// empty.
    /// </summary>
    public DateTime? TimeAnswered { get; set; }
    public DateTime? TimeEnd { get; set; }
    public string? ReasonTerminated { get; set; }
    public string? FromNo { get; set; }
    public string? ToNo { get; set; }
    public string? FromDN { get; set; }
    public string? ToDN { get; set; }
    public string? DialNo { get; set; }
    public string? ReasonChanged { get; set; }
    public string? FinalNumber { get; set; }
    public string? FinalDN { get; set; }
    public string? BillCode { get; set; }
    public string? BillName { get; set; }
    public string? Chain { get; set; }
    public string? FromType { get; set; }
    public string? ToType { get; set; }
    public string? FinalType { get; set; }
    public string? FromDispName { get; set; }
    public string? ToDispName { get; set; }
    public string? FinalDispName { get; set; }
    public string? MissedQueueCalls { get; set; }
    public string? CallType { get; set; }
    public decimal? BillRate { get; set; }
    public decimal? BillCost { get; set; }
    /// <summary>
    /// LeadStatus is a non-nullable enum, so a new record starts at the enum's default member until
    /// it is set.
    /// </summary>
    public LeadStatus LeadStatus { get; set; }
    public string? StatusContent { get; set; }
    /// <summary>Staff member whose extension took the call.</summary>
    public int? UserId { get; set; }
    public string? UserName { get; set; }
}

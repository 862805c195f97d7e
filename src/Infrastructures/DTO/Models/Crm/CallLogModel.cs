/*
 * Holds one call record: nullable ids, duration and timestamps, then string fields for numbers,
 * display names, routing and billing, decimal bill rate and cost, and a lead status with text.
 * MaxLength caps most strings at 50 or 100 characters. Non-nullable strings default to empty
 * rather than null.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

/// <summary>
/// The Serializable attribute lets runtime serializers that require it handle instances; it has no
/// effect on the data-annotation checks.
/// </summary>
[Serializable]
public class CallLogModel : BaseModel<int>
{
    [MaxLength(50)]
    public string? HistoryID { get; set; }

    [MaxLength(50)]
    public string? CallID { get; set; }

    /// <summary>
    /// Duration is stored as text of up to 50 characters, not as a number, so it must be parsed
    /// before any arithmetic.
    /// </summary>
    [MaxLength(50)]
    public string? Duration { get; set; }

    /// <summary>
    /// Each of the three timestamps is nullable and can be left unset without the others.
    /// </summary>
    public DateTime? TimeStart { get; set; }

    public DateTime? TimeAnswered { get; set; }

    public DateTime? TimeEnd { get; set; }

    [MaxLength(100)]
    public string ReasonTerminated { get; set; } = string.Empty;

    [MaxLength(50)]
    public string FromNo { get; set; } = string.Empty;

    [MaxLength(50)]
    public string ToNo { get; set; } = string.Empty;

    [MaxLength(50)]
    public string FromDN { get; set; } = string.Empty;

    [MaxLength(50)]
    public string ToDN { get; set; } = string.Empty;

    [MaxLength(50)]
    public string DialNo { get; set; } = string.Empty;

    [MaxLength(100)]
    public string ReasonChanged { get; set; } = string.Empty;

    [MaxLength(50)]
    public string FinalNumber { get; set; } = string.Empty;

    [MaxLength(50)]
    public string FinalDN { get; set; } = string.Empty;

    [MaxLength(50)]
    public string BillCode { get; set; } = string.Empty;

    [MaxLength(100)]
    public string BillName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string Chain { get; set; } = string.Empty;

    [MaxLength(50)]
    public string FromType { get; set; } = string.Empty;

    [MaxLength(50)]
    public string ToType { get; set; } = string.Empty;

    [MaxLength(50)]
    public string FinalType { get; set; } = string.Empty;

    [MaxLength(100)]
    public string FromDispName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string ToDispName { get; set; } = string.Empty;

    [MaxLength(100)]
    public string FinalDispName { get; set; } = string.Empty;

    [MaxLength(50)]
    public string MissedQueueCalls { get; set; } = string.Empty;

    [MaxLength(50)]
    public string CallType { get; set; } = string.Empty;

    public decimal? BillRate { get; set; }

    public decimal? BillCost { get; set; }

    /// <summary>
    /// LeadStatus starts as New unless set. StatusContent has no length cap.
    /// </summary>
    public LeadStatus LeadStatus { get; set; } = LeadStatus.New;

    public string StatusContent { get; set; } = string.Empty;
}

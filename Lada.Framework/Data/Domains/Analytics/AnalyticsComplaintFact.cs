
/*
 * Holds one complaint as a flat analytics row with no audit fields. Its type and status are raw
 * ints, its dates are day-only, and LoadedAt records when the row was loaded.
 */
namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>Một khiếu nại cho phân tích (khoá ComplaintId).</summary>
public class AnalyticsComplaintFact
{
    public int ComplaintId { get; set; }
    public int? OrderId { get; set; }
    public int ComplaintType { get; set; }
    public int Status { get; set; }
    public DateOnly CreatedDate { get; set; }
    public DateOnly? ResolvedDate { get; set; }
    public decimal? ResolveHours { get; set; }
    public int SourceAgencyId { get; set; }
    public int DestAgencyId { get; set; }
    public decimal? ChargeWeightKg { get; set; }
    public DateTimeOffset LoadedAt { get; set; }
}

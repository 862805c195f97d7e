/*
 * Stores a user-submitted fault report: the page URL, description, reporter contact, browser and
 * device details, an admin status and note, and attached media.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.ErrorReports;

/// <summary>A fault reported by a user from a page of the application, with its screenshots.</summary>
public class ErrorReport : BaseEntityWithKey<int>
{
    public string Url { get; set; } = string.Empty;
    public string ErrorDescription { get; set; } = string.Empty;
    public ErrorReportStatus Status { get; set; }
    public string? AdminNote { get; set; }
    /// <summary>
    /// ReportedByUserId is nullable while the reporter's name, email and phone are required
    /// strings, so a report can carry contact details without a linked user.
    /// </summary>
    public int? ReportedByUserId { get; set; }
    public string ReporterName { get; set; } = string.Empty;
    public string ReporterEmail { get; set; } = string.Empty;
    public string ReporterPhone { get; set; } = string.Empty;
    public string BrowserInfo { get; set; } = string.Empty;
    public string DeviceInfo { get; set; } = string.Empty;
    public virtual ICollection<ErrorReportMedia> ErrorReportMedias { get; set; } = new List<ErrorReportMedia>();
}

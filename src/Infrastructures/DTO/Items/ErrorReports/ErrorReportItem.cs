/*
 * Error report as shown in lists and in the detail view, with its images nested as
 * ErrorReportMediaItem rows that point back through ErrorReportId. Status is held twice, as the
 * enum and as display text. The reporter's contact details and the browser and device info are
 * plain strings that default to empty.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ErrorReports;

/// <summary>An error report with its images, for the list and the detail view.</summary>
public class ErrorReportItem
{
    public int Id { get; set; }
    public string Url { get; set; } = string.Empty;
    public string ErrorDescription { get; set; } = string.Empty;
    public ErrorReportStatus Status { get; set; }
    public string StatusDisplay { get; set; } = string.Empty;
    public string? AdminNote { get; set; }
    /// <summary>
    /// Nullable, so a report may carry no user id; the reporter's name, email and phone are
    /// separate strings.
    /// </summary>
    public int? ReportedByUserId { get; set; }
    public string ReporterName { get; set; } = string.Empty;
    public string ReporterEmail { get; set; } = string.Empty;
    public string ReporterPhone { get; set; } = string.Empty;
    public string BrowserInfo { get; set; } = string.Empty;
    public string DeviceInfo { get; set; } = string.Empty;
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
    /// <summary>
    /// CreatedBy and UpdatedBy are plain ints, while the matching user names are nullable strings.
    /// </summary>
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }
    /// <summary>
    /// Starts as an empty list, so a report without images reads as an empty list, not null.
    /// </summary>
    public List<ErrorReportMediaItem> MediaItems { get; set; } = new();
}

/// <summary>An image of an error report; ImageUrl is the public address of its stored file.</summary>
public class ErrorReportMediaItem
{
    public int Id { get; set; }
    public int ErrorReportId { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public string? OriginalFileName { get; set; }
    /// <summary>
    /// FileSize is the raw count as a long; FileSizeDisplay is a separate string meant for showing.
    /// </summary>
    public long FileSize { get; set; }
    public string FileSizeDisplay { get; set; } = string.Empty;
    public string? ContentType { get; set; }
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

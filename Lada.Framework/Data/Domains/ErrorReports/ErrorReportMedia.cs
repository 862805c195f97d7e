using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ErrorReports;

/// <summary>An image attached to an error report, stored on disk at SystemPath.</summary>
public class ErrorReportMedia : BaseEntityWithKey<int>
{
    public int ErrorReportId { get; set; }
    public virtual ErrorReport ErrorReport { get; set; }
    public string SystemPath { get; set; } = string.Empty;
    public string? OriginalFileName { get; set; }
    public long FileSize { get; set; }
    public string? ContentType { get; set; }
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
}

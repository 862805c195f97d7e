using Lada.Framework.Data.Enums;

namespace Lada.Framework.DTO.Models.Media;

/// <summary>
/// How an uploaded document is stored: its type and required format, whether a Media row is
/// written, and the display and audit fields of that row.
/// </summary>
public class DocumentSaveOptions
{
    public DocumentType DocumentType { get; set; } = DocumentType.Document;
    public DocumentFormat DocumentFormat { get; set; } = DocumentFormat.Unknown;
    public bool SaveToDatabase { get; set; }
    public int DisplayOrder { get; set; }
    public string? AltText { get; set; }
    public string? Caption { get; set; }
    public int CreatedBy { get; set; }
    public string? CreatedByUserName { get; set; }
    public int UpdatedBy { get; set; }
    public string? UpdatedByUserName { get; set; }
}

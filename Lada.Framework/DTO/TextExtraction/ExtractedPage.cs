namespace Lada.Framework.DTO.TextExtraction;

/// <summary>The text of one page (PDF) or one sheet (Excel); a whole document counts as one page otherwise.</summary>
public class ExtractedPage
{
    public int PageNumber { get; set; }
    public string Text { get; set; } = string.Empty;
}

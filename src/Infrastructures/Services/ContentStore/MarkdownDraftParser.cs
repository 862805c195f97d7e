using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>
/// Kết quả đọc một file draft Markdown.
/// </summary>
public class MarkdownDraftParseResult
{
    /// <summary>Tên file gốc, không phần đường dẫn.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// The parsed header fields of the draft.
    /// </summary>
    public MarkdownDraftHeader Header { get; set; } = new();

    /// <summary>
    /// The article built from the draft.
    /// </summary>
    public ContentArticleModel Article { get; set; } = new();

    /// <summary>
    /// Hợp lệ khi <see cref="Validation"/> hợp lệ.
    /// </summary>
    public bool IsValid => Validation.IsValid;

    public ContentStoreValidationResult Validation { get; set; } = new();

    /// <summary>Số placeholder đọc được trong file.</summary>
    public int ParsedPlaceholderCount { get; set; }

    /// <summary>
    /// Số placeholder mà file tự khai.
    /// </summary>
    public int? DeclaredPlaceholderCount { get; set; }
}

/// <summary>
/// Options controlling how a draft file becomes an article.
/// </summary>
public class MarkdownDraftParseOptions
{
    /// <summary>
    /// Ghi đè slug lấy từ tên file. Bỏ trống là dùng tên file (<c>main-gio-giao-thua.md</c> → <c>main-gio-giao-thua</c>).
    /// </summary>
    public string? SlugOverride { get; set; }

    /// <summary>Người viết draft để ghi vào <c>DraftedBy</c>; mặc định <c>claude-routine</c>.</summary>
    public string DraftedBy { get; set; } = "claude-routine";
}

public class MarkdownDraftHeader
{
    public string TopicCode { get; set; } = string.Empty;

    public string CategoryL2 { get; set; } = string.Empty;

    /// <summary>Giá trị dòng <c>Page type</c>.</summary>
    public string PageTypeText { get; set; } = string.Empty;

    /// <summary>
    /// This is null when PageTypeText does not map to a known page type; the raw text is kept in
    /// PageTypeText.
    /// </summary>
    public ContentPageType? PageType { get; set; }

    /// <summary>Giá trị dòng <c>Status</c> trong file.</summary>
    public string StatusText { get; set; } = string.Empty;

    public DateTime? DraftDate { get; set; }

    /// <summary>
    /// This is null when the header gives no image count.
    /// </summary>
    public int? DeclaredImageCount { get; set; }

    /// <summary>
    /// Nguyên văn phần header.
    /// </summary>
    public string RawLine { get; set; } = string.Empty;
}

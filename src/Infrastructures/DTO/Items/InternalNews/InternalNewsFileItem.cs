/*
 * File attached to internal news, classified by Kind. PostId is nullable, so a file need not
 * belong to a post.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;

/// <summary>A file attached to internal news.</summary>
public class InternalNewsFileItem
{
    public int Id { get; set; }
    public int? PostId { get; set; }
    public InternalNewsFileKind Kind { get; set; }
    public string? Title { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? OriginalExtension { get; set; }
    public string? ContentType { get; set; }
    /// <summary>
    /// SizeBytes is a long; FileName and Url default to empty rather than null.
    /// </summary>
    public long SizeBytes { get; set; }
    public string Url { get; set; } = string.Empty;
    public DateTimeOffset? CreatedTime { get; set; }
}

/*
 * Holds one entry of an article's version history: the article it belongs to, the version number,
 * the title at that version, who made the change and the note left with it.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

/// <summary>
/// Version history row.
/// </summary>
public class ContentArticleVersionItem
{
    public int Id { get; set; }
    public int ArticleId { get; set; }
    public int VersionNo { get; set; }
    public string? Title { get; set; }
    public string? ChangedBy { get; set; }
    public string? ChangeNote { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
}

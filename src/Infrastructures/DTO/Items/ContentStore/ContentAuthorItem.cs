/*
 * Describes one content author for listing: name, role, profile link, an active flag, an optional
 * linked user id and a count of their articles.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;

public class ContentAuthorItem
{
    public int Id { get; set; }
    public string? FullName { get; set; }
    public string? RoleTitle { get; set; }
    public string? ProfileUrl { get; set; }
    public bool IsActive { get; set; }
    public int? UserId { get; set; }
    public int ArticleCount { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? UpdatedTime { get; set; }
}

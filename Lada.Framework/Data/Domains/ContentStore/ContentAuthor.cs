using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.ContentStore;

/// <summary>Tác giả hoặc người kiểm duyệt ghi tên trên bài (E-E-A-T).</summary>
public class ContentAuthor : BaseEntityWithKey<int>
{
    public string FullName { get; set; }
    public string? RoleTitle { get; set; }
    public string? ProfileUrl { get; set; }
    public string? Bio { get; set; }
    public string? AvatarUrl { get; set; }
    public bool IsActive { get; set; } = true;
    public int? UserId { get; set; }
}

using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Thêm/sửa tin nhắn nhanh (form, kèm ảnh tuỳ chọn). Phạm vi do controller quyết định.
/// </summary>
public class SaveChatQuickReplyModel
{
    /// <summary>Null hoặc 0 là thêm mới.</summary>
    public int? Id { get; set; }

    public string? Title { get; set; }

    /// <summary>Phím tắt, gõ "/" + phím tắt trong khung chat.</summary>
    public string? Shortcut { get; set; }

    public string? Content { get; set; }

    public int SortOrder { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>Ảnh mới; có ảnh mới thì bỏ qua RemoveImage.</summary>
    public IFormFile? File { get; set; }

    public bool RemoveImage { get; set; }
}

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    /// <summary>
    /// Tin nhắn nhanh hiển thị trong danh sách và bộ chọn.
    /// </summary>
    public class ChatQuickReplyItem
    {
        public int Id { get; set; }
        public ChatQuickReplyScope Scope { get; set; }
        public string ScopeStr { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string? Shortcut { get; set; }
        public string Content { get; set; } = string.Empty;
        public bool HasImage { get; set; }
        public string? ImageUrl { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public int UseCount { get; set; }
        public System.DateTimeOffset? LastUsedAt { get; set; }
        /// <summary>Tin nhắn nhanh cá nhân của chính người đang xem.</summary>
        public bool IsMine { get; set; }
    }
}

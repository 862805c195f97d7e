namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat
{
    /// <summary>
    /// Một Page Facebook người dùng quản lý, để chọn kết nối thành kênh chat.
    /// </summary>
    public class FacebookPageItem
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? AvatarUrl { get; set; }
        /// <summary>Page đã có kênh chat.</summary>
        public bool IsConnected { get; set; }
    }
}

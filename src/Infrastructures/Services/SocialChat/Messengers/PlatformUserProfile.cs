namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    /// <summary>Hồ sơ công khai của khách trên nền tảng: tên hiển thị và ảnh đại diện.</summary>
    public class PlatformUserProfile
    {
        public string? DisplayName { get; set; }

        public string? AvatarUrl { get; set; }
    }
}

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Thông tin hiển thị của người dùng Zalo
	/// </summary>
	public class ZaloUserProfile
	{
		/// <summary>
		/// Never null; falls back to the id that was requested.
		/// </summary>
		public string UserId { get; set; } = string.Empty;

		public string? DisplayName { get; set; }

		public string? AvatarUrl { get; set; }
	}
}

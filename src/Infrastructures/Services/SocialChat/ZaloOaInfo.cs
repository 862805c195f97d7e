namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Thông tin hiển thị của Zalo Official Account vừa cấp cho kênh
	/// </summary>
	public class ZaloOaInfo
	{
		/// <summary>
		/// Never empty when returned, since a response lacking an OA id yields null instead.
		/// </summary>
		public string OaId { get; set; } = string.Empty;

		public string Name { get; set; } = string.Empty;

		public string? AvatarUrl { get; set; }
	}
}

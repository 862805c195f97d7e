namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Đường dẫn để admin của OA Zalo cấp quyền cho ứng dụng đã đăng ký
	/// </summary>
	public class ZaloAuthorizationLink
	{
		public bool Success { get; set; }

		public string? Url { get; set; }

		public string? Message { get; set; }

		/// <summary>
		/// Đường dẫn Zalo gọi lại để gửi mã xác thực.
		/// </summary>
		public string? RedirectUri { get; set; }

		/// <summary>
		/// Đã cấu hình <c>code_verifier</c> (PKCE) hay chưa.
		/// </summary>
		public bool HasCodeVerifier { get; set; }

		/// <summary>
		/// Base64url form of the PKCE challenge, null when no code_verifier is configured.
		/// </summary>
		public string? CodeChallengeBase64Url { get; set; }

		/// <summary>
		/// Standard Base64 form of the same challenge, without padding; null when unconfigured.
		/// </summary>
		public string? CodeChallengeBase64 { get; set; }
	}
}

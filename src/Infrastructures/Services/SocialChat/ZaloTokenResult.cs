namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Kết quả đổi mã xác thực lấy token hoặc làm mới Access Token
	/// </summary>
	public class ZaloTokenResult
	{
		public bool Success { get; set; }

		public string? AccessToken { get; set; }

		public string? RefreshToken { get; set; }

		/// <summary>
		/// Absolute expiry computed from the lifetime in the response; set only on success.
		/// </summary>
		public DateTimeOffset? ExpiredAt { get; set; }

		public string? Error { get; set; }

		/// <summary>
		/// Failures carry only the message; tokens and expiry stay null.
		/// </summary>
		public static ZaloTokenResult Fail(string error) => new() { Success = false, Error = error };
	}
}

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Kết quả gọi Zalo Open API gửi tin / thả cảm xúc
	/// </summary>
	public class ZaloSendResult
	{
		public bool Success { get; set; }

		/// <summary>
		/// Null on failure, and may be null on success when Zalo returns no id.
		/// </summary>
		public string? MessageId { get; set; }

		/// <summary>
		/// Mã lỗi Zalo trả về trong trường <c>error</c>, không phải mã HTTP.
		/// </summary>
		public int ErrorCode { get; set; }

		/// <summary>
		/// Mô tả lỗi bằng tiếng Việt.
		/// </summary>
		public string? Error { get; set; }

		public static ZaloSendResult Fail(string error) => new() { Success = false, Error = error };
	}
}

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
	/// <summary>
	/// Kết quả tải ảnh lên máy chủ Zalo lấy mã tham chiếu tin nhắn <see cref="AttachmentId"/>
	/// </summary>
	public class ZaloUploadResult
	{
		public bool Success { get; set; }

		/// <summary>
		/// Set only on success; pass it to the image send methods in place of a URL.
		/// </summary>
		public string? AttachmentId { get; set; }

		public string? Error { get; set; }

		public static ZaloUploadResult Fail(string error) => new() { Success = false, Error = error };
	}
}

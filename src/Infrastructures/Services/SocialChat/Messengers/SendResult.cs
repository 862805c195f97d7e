namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers
{
    /// <summary>Kết quả gửi một tin (văn bản, ảnh, cảm xúc) qua nền tảng nhắn tin.</summary>
    public class SendResult
    {
        public bool Success { get; set; }

        /// <summary>Mã tin nền tảng cấp khi gửi được.</summary>
        public string? ExternalMessageId { get; set; }

        public string? Error { get; set; }

        public static SendResult Ok(string? externalMessageId) => new() { Success = true, ExternalMessageId = externalMessageId };

        public static SendResult Fail(string error) => new() { Success = false, Error = error };
    }
}

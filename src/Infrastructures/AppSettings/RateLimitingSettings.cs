namespace Soldevel.BackEnd.Infrastructures.AppSettings
{
    /// <summary>
    /// Cấu hình giới hạn số request (rate limiting) cho API.
    /// Đọc từ section "RateLimiting" trong appsettings.json.
    /// </summary>
    public class RateLimitingSettings
    {
        public const string SectionName = "RateLimiting";

        /// <summary>Số request tối đa mỗi user đã xác thực mỗi phút, mọi endpoint.</summary>
        public int GlobalPerUserPerMinute { get; set; } = 600;

        /// <summary>Số request tối đa mỗi IP mỗi phút, áp cho mọi endpoint (kể cả chưa đăng nhập).</summary>
        public int GlobalPerIpPerMinute { get; set; } = 100;

        /// <summary>Số request tối đa mỗi IP mỗi phút cho các endpoint đăng nhập.</summary>
        public int LoginPerIpPerMinute { get; set; } = 30;

        /// <summary>Số request tối đa mỗi IP mỗi phút trên các endpoint công khai.</summary>
        public int AnonymousPerIpPerMinute { get; set; } = 10;
    }
}

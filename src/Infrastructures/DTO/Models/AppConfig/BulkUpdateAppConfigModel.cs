using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig
{
    /// <summary>
    /// Model để cập nhật nhiều cấu hình cùng lúc
    /// </summary>
    public class BulkUpdateAppConfigModel
    {
        /// <summary>
        /// Danh sách cấu hình cần cập nhật
        /// </summary>
        public List<UpdateAppConfigModel> Configs { get; set; } = [];
    }

    /// <summary>
    /// Model cho thông tin cache status
    /// </summary>
    public class AppConfigCacheStatusModel
    {
        /// <summary>
        /// Trạng thái cache đã được load hay chưa
        /// </summary>
        public bool IsCacheLoaded { get; set; }

        /// <summary>
        /// Số lượng items trong cache
        /// </summary>
        public int CachedItemsCount { get; set; }

        /// <summary>
        /// Thời gian load cache cuối cùng
        /// </summary>
        public DateTime? LastCacheUpdate { get; set; }
    }

    /// <summary>
    /// Model for configuring mobile app download gate.
    /// </summary>
    public class MobileAppGateModel
    {
        /// <summary>
        /// Enable mobile gate.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Show "I already have the app, continue" option on mobile.
        /// </summary>
        public bool AllowContinue { get; set; }

        /// <summary>
        /// URL to App Store listing (iOS).
        /// </summary>
        [MaxLength(500, ErrorMessage = "Link App Store không được vượt quá 500 ký tự")]
        public string IosUrl { get; set; } = string.Empty;

        /// <summary>
        /// URL to Google Play listing (Android).
        /// </summary>
        [MaxLength(500, ErrorMessage = "Link CH Play không được vượt quá 500 ký tự")]
        public string AndroidUrl { get; set; } = string.Empty;

        /// <summary>
        /// URL to QR code image.
        /// </summary>
        [MaxLength(500, ErrorMessage = "Đường dẫn ảnh QR không được vượt quá 500 ký tự")]
        public string QrImageUrl { get; set; } = string.Empty;

        /// <summary>
        /// Target URL for QR code.
        /// </summary>
        [MaxLength(500, ErrorMessage = "Link QR không được vượt quá 500 ký tự")]
        public string QrTargetUrl { get; set; } = string.Empty;

        /// <summary>
        /// Gate heading (e.g. "Tải app để trải nghiệm đầy đủ").
        /// </summary>
        [MaxLength(200, ErrorMessage = "Tiêu đề không được vượt quá 200 ký tự")]
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Gate message / subtitle.
        /// </summary>
        [MaxLength(1000, ErrorMessage = "Nội dung không được vượt quá 1000 ký tự")]
        public string Message { get; set; } = string.Empty;
    }
}

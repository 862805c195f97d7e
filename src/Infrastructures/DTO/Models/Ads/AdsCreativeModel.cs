using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model tạo/update creative ad.
    /// </summary>
    public class AdsCreativeModel
    {
        /// <summary>
        /// Id creative (Guid nếu update, Guid.Empty khi tạo mới).
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Tên creative nội bộ (dùng để quản lý trong UI).
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Platform — optional.
        /// </summary>
        public AdsPlatform? Platform { get; set; }

        /// <summary>
        /// Headlines.
        /// </summary>
        public List<string> Headlines { get; set; } = [];

        /// <summary>
        /// Descriptions.
        /// </summary>
        public List<string> Descriptions { get; set; } = [];

        /// <summary>
        /// Landing URL.
        /// </summary>
        public string? FinalUrl { get; set; }

        /// <summary>
        /// URL display path 1.
        /// </summary>
        public string? Path1 { get; set; }

        /// <summary>
        /// URL display path 2.
        /// </summary>
        public string? Path2 { get; set; }

        /// <summary>
        /// Direct media link; independent of BrandAssetId and MarketingContentId, which reference
        /// stored assets instead.
        /// </summary>
        public string? ImageUrl { get; set; }

        /// <summary>
        /// Direct video link, same rules as ImageUrl.
        /// </summary>
        public string? VideoUrl { get; set; }

        /// <summary>
        /// FK MarketingContent.
        /// </summary>
        public Guid? MarketingContentId { get; set; }

        /// <summary>
        /// FK Post. Optional — link creative tới Post.
        /// </summary>
        public int? PostId { get; set; }

        /// <summary>
        /// FK BrandAsset (logo/image/video từ brand kit).
        /// </summary>
        public int? BrandAssetId { get; set; }
    }
}

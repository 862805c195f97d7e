using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model tạo creative Ads từ MarketingContent.
    /// </summary>
    public class AdsCreativeFromContentModel
    {
        /// <summary>
        /// Platform của creative.
        /// </summary>
        public AdsPlatform Platform { get; set; } = AdsPlatform.Google;

        /// <summary>
        /// URL landing (website chính).
        /// </summary>
        public string? FinalUrl { get; set; }

        /// <summary>
        /// True = lưu row AdsCreative vào DB. False = chỉ sinh preview trả về (không persist).
        /// </summary>
        public bool SaveAsCreative { get; set; } = false;
    }
}

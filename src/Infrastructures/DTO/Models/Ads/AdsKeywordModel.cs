using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model tạo/update keyword.
    /// </summary>
    public class AdsKeywordModel
    {
        /// <summary>
        /// Id keyword (Guid nếu update, Guid.Empty khi tạo mới).
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// FK AdsCampaign.
        /// </summary>
        public Guid AdsCampaignId { get; set; }

        /// <summary>
        /// FK AdsGroup.
        /// </summary>
        public Guid? AdsGroupId { get; set; }

        /// <summary>
        /// Text keyword.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// Broad / Phrase / Exact.
        /// </summary>
        public AdsKeywordMatchType MatchType { get; set; } = AdsKeywordMatchType.Phrase;

        /// <summary>
        /// CPC bid riêng cho keyword.
        /// </summary>
        public decimal? CpcBid { get; set; }

        /// <summary>
        /// True = negative keyword.
        /// </summary>
        public bool IsNegative { get; set; }
    }
}

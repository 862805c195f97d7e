using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model tạo nhiều keyword cùng lúc.
    /// </summary>
    public class AdsKeywordBulkModel
    {
        /// <summary>
        /// FK AdsCampaign.
        /// </summary>
        public Guid AdsCampaignId { get; set; }

        /// <summary>
        /// FK AdsGroup.
        /// </summary>
        public Guid? AdsGroupId { get; set; }

        /// <summary>
        /// Danh sách text keyword.
        /// </summary>
        public List<string> Texts { get; set; } = [];

        /// <summary>
        /// Broad / Phrase / Exact.
        /// </summary>
        public AdsKeywordMatchType MatchType { get; set; } = AdsKeywordMatchType.Phrase;

        /// <summary>
        /// True = negative keyword.
        /// </summary>
        public bool IsNegative { get; set; }
    }
}

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model batch apply template cho nhiều campaign cùng lúc.
    /// </summary>
    public class AdsScheduleBulkTemplateModel
    {
        /// <summary>
        /// Key template cần apply.
        /// </summary>
        public string TemplateKey { get; set; } = string.Empty;

        /// <summary>
        /// Danh sách campaign Id cần apply.
        /// </summary>
        public List<Guid> CampaignIds { get; set; } = new();

        /// <summary>
        /// Bid modifier áp dụng cho template.
        /// </summary>
        public decimal? BidModifier { get; set; }

        /// <summary>
        /// True = đẩy lịch lên platform.
        /// </summary>
        public bool PushToPlatform { get; set; }

        /// <summary>
        /// True = chỉ kiểm tra, không áp dụng.
        /// </summary>
        public bool ValidateOnly { get; set; }
    }
}

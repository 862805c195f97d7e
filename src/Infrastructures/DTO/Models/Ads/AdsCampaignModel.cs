using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Services.Ads;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model để tạo AdsCampaign draft kèm groups + targeting.
    /// </summary>
    public class AdsCampaignModel
    {
        /// <summary>
        /// Id campaign (Guid).
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// FK Tb_AdsAccount.
        /// </summary>
        public int AdsAccountId { get; set; }

        /// <summary>
        /// Tên campaign
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Mục tiêu campaign
        /// </summary>
        public AdsObjective Objective { get; set; } = AdsObjective.Awareness;

        /// <summary>
        /// Kiểu ngân sách (Daily/Lifetime)
        /// </summary>
        public AdsBudgetType BudgetType { get; set; } = AdsBudgetType.Daily;

        /// <summary>
        /// Ngân sách (VND)
        /// </summary>
        public decimal BudgetAmount { get; set; }

        /// <summary>
        /// Ngày bắt đầu
        /// </summary>
        public DateOnly? StartDate { get; set; }

        /// <summary>
        /// Ngày kết thúc — null = ongoing
        /// </summary>
        public DateOnly? EndDate { get; set; }

        /// <summary>
        /// Groups trong campaign (có thể rỗng — tạo sau)
        /// </summary>
        public List<AdsGroupModel> Groups { get; set; } = [];
    }

    /// <summary>
    /// Model AdsGroup kèm targeting + creative refs
    /// </summary>
    public class AdsGroupModel
    {
        /// <summary>
        /// Id group (Guid).
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Tên group
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// CPC bid, null = dùng mặc định campaign
        /// </summary>
        public decimal? CpcBid { get; set; }

        /// <summary>
        /// Creative ids liên kết group
        /// </summary>
        public List<Guid> CreativeIds { get; set; } = [];

        /// <summary>
        /// Targeting của group
        /// </summary>
        public AdsTargetingModel? Targeting { get; set; }
    }
}

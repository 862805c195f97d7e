using System.Collections.Generic;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Kết quả publish campaign trên platform đích.
    /// </summary>
    public class AdsPublishResult : BaseResult
    {
        // External campaign id platform trả về.
        public string? ExternalCampaignId { get; set; }
        // External budget id (nếu có).
        public string? ExternalBudgetId { get; set; }

        // Platform error code.
        public string? PlatformErrorCode { get; set; }

        // Lỗi validation cấp campaign.
        public List<string> ValidationErrors { get; set; } = new();
    }
}

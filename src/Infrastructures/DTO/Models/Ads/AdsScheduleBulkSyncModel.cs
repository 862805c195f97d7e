namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model batch sync ad schedule cho nhiều campaign.
    /// </summary>
    public class AdsScheduleBulkSyncModel
    {
        /// <summary>
        /// Danh sách campaign Id cần sync.
        /// </summary>
        public List<Guid> CampaignIds { get; set; } = new();
    }
}

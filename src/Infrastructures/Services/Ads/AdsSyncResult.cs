using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Counts of one platform-to-LADA sync pass (campaigns, ad groups or ads). Skipped orphans are
    /// not counted, so the three counts may add up to less than TotalCount.
    /// </summary>
    public class AdsSyncResult : BaseResult
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int OutOfSyncCount { get; set; }
        public int TotalCount { get; set; }
    }
}

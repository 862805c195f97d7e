/*
 * Carries the counts from an ads metric sync on top of BaseResult: rows created, updated, skipped
 * and total.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsMetricSyncResult : BaseResult
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int SkippedCount { get; set; }
        public int TotalCount { get; set; }
    }
}

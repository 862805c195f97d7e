/*
 * Extends BaseResult with three counters for created, updated and total records.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsAccountSyncResult : BaseResult
    {
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int TotalCount { get; set; }
    }
}

/*
 * Result object that extends BaseResult with one settable integer count.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public class AdsIssueDismissResult : BaseResult
    {
        // 處理了幾筆 issue
        public int AffectedCount { get; set; }

        /// <summary>
        /// Leaves AffectedCount at zero until a caller sets it.
        /// </summary>
        public AdsIssueDismissResult()
        {
        }
    }
}

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Trục đặt giá thầu áp vào mọi đối tượng được chọn trong một yêu cầu bulk.
    /// </summary>
    public enum AdsBulkBidLevel
    {
        /// <summary>
        /// One level applies to every object selected in the request; mixing groups and keywords
        /// needs separate requests.
        /// </summary>
        Group = 1,

        Keyword = 2
    }
}

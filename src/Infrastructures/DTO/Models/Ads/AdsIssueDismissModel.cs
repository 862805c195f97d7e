using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model dismiss Issues theo loại.
    /// </summary>
    public class AdsIssueDismissModel
    {
        /// <summary>
        /// Danh sách EntityIds cần dismiss.
        /// </summary>
        public List<string> EntityIds { get; set; } = [];

        /// <summary>
        /// Issue type the EntityIds belong to; the same id under another type is a different issue.
        /// </summary>
        public AdsIssueType Type { get; set; }

        /// <summary>
        /// Số ngày dismiss.
        /// </summary>
        public int? Days { get; set; }

        /// <summary>
        /// Free-text reason kept with the dismissal.
        /// </summary>
        public string? Reason { get; set; }
    }
}

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model undismiss Issues.
    /// </summary>
    public class AdsIssueUndismissModel
    {
        /// <summary>
        /// EntityIds cần undismiss.
        /// </summary>
        public List<string>? EntityIds { get; set; }

        /// <summary>
        /// Issue type to undismiss; with EntityIds null the scope is the whole type.
        /// </summary>
        public AdsIssueType Type { get; set; }
    }
}

/*
 * Shows, for one bonus setting and user, the score, the tier label and the bonus amount, with a
 * WillGenerate flag and an optional Reason beside them.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiBonusPreviewItem
    {
        public int BonusSettingId { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public KpiSubjectKind ScoreSubjectKind { get; set; }
        public int ScoreSubjectId { get; set; }
        public string ScoreSubjectName { get; set; } = string.Empty;
        public string BonusPolicyName { get; set; } = string.Empty;
        public KpiBonusMode Mode { get; set; }
        /// <summary>
        /// Score is nullable, so a preview row can carry no score at all; BonusAmount is a
        /// non-nullable decimal and still defaults to zero.
        /// </summary>
        public decimal? Score { get; set; }
        public int ClosedMetricCount { get; set; }
        public decimal BaseBonusAmount { get; set; }
        public string? TierLabel { get; set; }
        public decimal? BonusFactor { get; set; }
        public decimal BonusAmount { get; set; }
        public bool WillGenerate { get; set; }
        public string? Reason { get; set; }
        public bool IsTrial { get; set; }
    }
}

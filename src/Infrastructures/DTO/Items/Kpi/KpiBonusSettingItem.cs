/*
 * Links a user to a bonus policy for one year and month, naming the subject whose score is used
 * and a base bonus amount. The display names default to empty strings beside their ids.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiBonusSettingItem
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }
        public KpiSubjectKind ScoreSubjectKind { get; set; }
        public int ScoreSubjectId { get; set; }
        public string ScoreSubjectName { get; set; } = string.Empty;
        public int BonusPolicyId { get; set; }
        public string BonusPolicyName { get; set; } = string.Empty;
        public decimal BaseBonusAmount { get; set; }
        public string? Note { get; set; }
    }
}

/*
 * Summarises one automatic penalty configuration: whether it is enabled or paused, its next-day
 * cutoff time, reset policy, amnesty limit, validity period and how many levels it has.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards
{
    public class AutoPenaltyConfigItem
    {
        public int Id { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsPaused { get; set; }
        public string? PauseReason { get; set; }
        public TimeSpan CutoffTimeNextDay { get; set; }
        public ResetPolicy ResetPolicy { get; set; }
        public int MaxAmnestyPerCycle { get; set; }
        public DateTimeOffset EffectiveFrom { get; set; }
        /// <summary>
        /// A null EffectiveTo leaves the end of the period open, while the non-nullable
        /// EffectiveFrom always carries a value.
        /// </summary>
        public DateTimeOffset? EffectiveTo { get; set; }
        public DateTimeOffset CreatedTime { get; set; }
        public string CreatedByUserName { get; set; } = string.Empty;
        public int LevelCount { get; set; }
    }
}

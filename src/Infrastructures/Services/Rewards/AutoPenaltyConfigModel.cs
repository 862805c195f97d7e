using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Rewards
{
    /// <summary>
    /// مدل کانفیگ جریمه خودکار
    /// </summary>
    public class AutoPenaltyConfigModel
    {
        public int Id { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsPaused { get; set; }
        public string? PauseReason { get; set; }
        /// <summary>
        /// Holds a time of day for the next-day cutoff as a TimeSpan.
        /// </summary>
        public TimeSpan CutoffTimeNextDay { get; set; }
        public ResetPolicy ResetPolicy { get; set; }

        /// <summary>
        /// حداکثر دفعات عفو در هر دوره.
        /// </summary>
        public int MaxAmnestyPerCycle { get; set; }

        /// <summary>
        /// Initialized to an empty list, so a config built without levels has Levels as an empty
        /// collection rather than null.
        /// </summary>
        public List<AutoPenaltyLevelModel> Levels { get; set; } = new();

        /// <summary>
        /// علت تغییر این کانفیگ
        /// </summary>
        public string? ChangeReason { get; set; }
    }

    /// <summary>
    /// مدل یک سطح جریمه خودکار
    /// </summary>
    public class AutoPenaltyLevelModel
    {
        public int Id { get; set; }
        public int FromCount { get; set; }
        /// <summary>
        /// Nullable upper bound for the level's offence count range; the model places no limit on a
        /// null value and does not check it against FromCount.
        /// </summary>
        public int? ToCount { get; set; }
        public PenaltyActionType ActionType { get; set; }
        public decimal PenaltyAmount { get; set; }
    }
}

/*
 * Records the outcome of one daily content run: its date, start and finish times, an average
 * score, keyed totals of placeholders and images, notes and who triggered it, plus lists of topic
 * codes and scores.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore
{
    /// <summary>
    /// Outcome of one daily run.
    /// </summary>
    public class ContentRunLogItem
    {
        public int Id { get; set; }

        public DateTime RunDate { get; set; }

        public DateTimeOffset? StartedAt { get; set; }

        public DateTimeOffset? FinishedAt { get; set; }

        /// <summary>
        /// AvgScore is stored on its own and is not computed from Scores here.
        /// </summary>
        public decimal? AvgScore { get; set; }

        public Dictionary<string, int>? PlaceholdersTotal { get; set; }

        public Dictionary<string, int>? ImagesTotal { get; set; }

        public string? Notes { get; set; }

        public string? TriggeredBy { get; set; }

        public DateTimeOffset? CreatedTime { get; set; }

        public List<string> TopicCodes { get; set; } = new();

        public List<int> Scores { get; set; } = new();
    }
}

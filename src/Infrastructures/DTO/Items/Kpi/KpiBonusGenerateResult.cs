/*
 * Reports the created, updated, removed and skipped counts and the total amount from a bonus run
 * for one year and month. SkipReasons starts as an empty list for text entries.
 */
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiBonusGenerateResult
    {
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }
        public int CreatedCount { get; set; }
        public int UpdatedCount { get; set; }
        public int RemovedCount { get; set; }
        public int SkippedCount { get; set; }
        public decimal TotalAmount { get; set; }
        public List<string> SkipReasons { get; set; } = new();
    }
}

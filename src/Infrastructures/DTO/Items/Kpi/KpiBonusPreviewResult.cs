/*
 * Wraps the preview rows for one year and month with flags and summary figures. Items starts
 * empty, and SettingCount, GeneratingCount and TotalAmount are stored separately from the list.
 */
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiBonusPreviewResult
    {
        public int PeriodYear { get; set; }
        public int PeriodMonth { get; set; }
        public bool BonusEnabled { get; set; }
        public bool IsTrialPeriod { get; set; }
        public int SettingCount { get; set; }
        public int GeneratingCount { get; set; }
        public decimal TotalAmount { get; set; }
        public List<KpiBonusPreviewItem> Items { get; set; } = new();
    }
}

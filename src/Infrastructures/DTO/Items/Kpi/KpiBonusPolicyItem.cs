/*
 * Describes a bonus policy with an optional salary mode and level code, a bonus mode, an active
 * flag and its tiers. Tiers starts empty, so a policy without tiers holds an empty list, not null.
 */
using System.Collections.Generic;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi
{
    public class KpiBonusPolicyItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public SalaryMode? SalaryMode { get; set; }
        public string? SalaryModeName { get; set; }
        public string? LevelCode { get; set; }
        public KpiBonusMode Mode { get; set; }
        public string ModeName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string? Note { get; set; }
        public List<KpiBonusPolicyTierItem> Tiers { get; set; } = new();
    }
}

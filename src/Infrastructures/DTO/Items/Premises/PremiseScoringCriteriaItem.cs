/*
 * Scoring criterion with its options nested as PremiseScoringOptionItem rows. Options starts
 * empty, so a criterion without options has an empty list, not null.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Premises
{
    /// <summary>
    /// A scoring criterion with its options.
    /// </summary>
    public class PremiseScoringCriteriaItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public ScoringCriteriaType CriteriaType { get; set; }
        public bool IsActive { get; set; }
        public int DisplayOrder { get; set; }
        public List<PremiseScoringOptionItem> Options { get; set; } = new();
    }
}

/*
 * Holds one criterion's recorded answer and integer score for a premise, with no logic of its own.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Premises
{
    public class PremiseScoreItem
    {
        public int Id { get; set; }
        public int CriteriaId { get; set; }
        public string CriteriaName { get; set; } = string.Empty;
        public ScoringCriteriaType CriteriaType { get; set; }
        /// <summary>
        /// Option, text and numeric answers are separate nullable slots, and nothing here links
        /// which one is filled to CriteriaType.
        /// </summary>
        public int? SelectedOptionId { get; set; }
        public string? SelectedOptionLabel { get; set; }
        public string? TextValue { get; set; }
        public decimal? NumericValue { get; set; }
        public int Score { get; set; }
        public string? Note { get; set; }
    }
}

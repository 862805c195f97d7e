/*
 * One option of a scoring criterion, linked through CriteriaId, giving a Score for a label and an
 * optional value range.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Premises
{
    public class PremiseScoringOptionItem
    {
        public int Id { get; set; }
        public int CriteriaId { get; set; }
        public string Label { get; set; } = string.Empty;
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public int Score { get; set; }
        public int DisplayOrder { get; set; }
    }
}

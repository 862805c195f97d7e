using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// A premise's answer to one criterion and the score it earned (the chosen option's score).
/// </summary>
public class PremiseScore : BaseEntityWithKey<int>
{
    public int PremiseId { get; set; }
    public Premise? Premise { get; set; }
    public int CriteriaId { get; set; }
    public PremiseScoringCriteria? Criteria { get; set; }
    public int? SelectedOptionId { get; set; }
    public PremiseScoringOption? SelectedOption { get; set; }
    public string? TextValue { get; set; }
    public decimal? NumericValue { get; set; }
    public int Score { get; set; }
    public string? Note { get; set; }
}

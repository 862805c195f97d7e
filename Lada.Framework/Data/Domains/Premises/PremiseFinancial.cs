using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// Rent and terms of a premise, at most one live row a premise. A null term is unknown, not zero.
/// </summary>
public class PremiseFinancial : BaseEntityWithKey<int>
{
    public int PremiseId { get; set; }
    public Premise? Premise { get; set; }
    public decimal? AskingRent { get; set; }
    public decimal? NegotiatedRent { get; set; }
    public int? DepositMonths { get; set; }
    public int? PaymentPeriodMonths { get; set; }
    public int? FreeFitOutDays { get; set; }
    public DateTime? AvailableFromDate { get; set; }
    public bool CanProvideVatInvoice { get; set; }
    public string? LegalNote { get; set; }
}

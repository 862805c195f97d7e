using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance.Quotations;

/// <summary>
/// Tham số cước (VatRate, CodFeeRate, CodFeeThreshold ...): the value of Code over a validity
/// period; an open start or end means no bound on that side.
/// </summary>
public class FeeConfig : BaseEntityWithKey<int>
{
    public string Code { get; set; } = "";
    public decimal Value { get; set; }
    public DateTime? EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public string? Description { get; set; }
}

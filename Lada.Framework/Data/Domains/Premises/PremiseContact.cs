using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// A person to talk to about a premise.
/// </summary>
public class PremiseContact : BaseEntityWithKey<int>
{
    public int PremiseId { get; set; }
    public Premise? Premise { get; set; }
    public string FullName { get; set; } = "";
    public string PhoneNumber { get; set; } = "";
    public PremiseContactRole Role { get; set; }
    public string? Note { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A status an income reached, with the reason given (a rejection's, for instance).
/// </summary>
public class IncomeHistory : BaseEntityWithKey<int>
{
    public Guid IncomeId { get; set; }
    public IncomeStatus Status { get; set; }
    public string? Reason { get; set; }
    public string? Note { get; set; }
}

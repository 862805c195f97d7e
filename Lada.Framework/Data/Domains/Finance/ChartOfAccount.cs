using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// An account of the chart of accounts; ParentCode links a sub-account to its parent's code.
/// </summary>
public class ChartOfAccount : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public int Level { get; set; }
    public string? ParentCode { get; set; }
    public AccountType Type { get; set; }
    public AccountCategory Category { get; set; }
    public bool IsActive { get; set; }
}

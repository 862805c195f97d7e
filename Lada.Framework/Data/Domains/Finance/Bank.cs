using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A bank of the national list (code, brand and full name) that accounts and payouts refer to.
/// </summary>
public class Bank : BaseEntityWithKey<int>
{
    public string BankCode { get; set; }
    public string BrandName { get; set; }
    public string FullName { get; set; }
    public int DisplayOrder { get; set; }
}

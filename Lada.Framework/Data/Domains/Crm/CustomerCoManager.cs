using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A staff member who manages a customer beside its main manager.
/// </summary>
public class CustomerCoManager : BaseEntityWithKey<int>
{
    public int CustomerId { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public virtual Customer? Customer { get; set; }
}

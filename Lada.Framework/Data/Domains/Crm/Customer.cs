using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A customer (sender) of orders, optionally linked to a login account (UserId). Holds only what
/// the order side reads; the CRM part adds the rest.
/// </summary>
public class Customer : BaseEntityWithKey<int>
{
    public string? FullName { get; set; }
    public string? UserName { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>true = priced from its own price list rather than the default customer's</summary>
    public bool UseCustomPriceList { get; set; }
    /// <summary>The default customer owns the public price list.</summary>
    public bool IsDefaultCustomer { get; set; }
    public int? UserId { get; set; }
    public virtual User? User { get; set; }
    public string? Address { get; set; }
    public string? Email { get; set; }
    public string? ZaloContact { get; set; }
    public string? FacebookContact { get; set; }
    public CustomerStatus Status { get; set; }
    /// <summary>Staff member (user id) in charge of the customer.</summary>
    public int ManagerId { get; set; }
    /// <summary>Franchise post office that owns the customer (its sales book to that office's wallet).</summary>
    public int? OwnerAgencyId { get; set; }
    public virtual ICollection<CustomerCoManager> CoManagers { get; set; } = new List<CustomerCoManager>();
    public virtual ICollection<VatInfo> VatInfos { get; set; } = new List<VatInfo>();
}

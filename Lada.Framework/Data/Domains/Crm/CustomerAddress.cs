using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A pickup or delivery address a customer keeps.
/// </summary>
public class CustomerAddress : BaseEntityWithKey<int>
{
    public int CustomerId { get; set; }
    public string? Address { get; set; }
    public int CityId { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }
    /// <summary>Level (old three-level or new two-level) the City/District/Ward ids belong to.</summary>
    public LocationLevelType AddressLevelType { get; set; }
    public string? ContactPhoneNumber { get; set; }
    public string? ContactName { get; set; }
    public double Lat { get; set; }
    public double Long { get; set; }
    public AddressType AddressType { get; set; }
    public string? FullAddress { get; set; }
    public string? Note { get; set; }
    public virtual Customer? Customer { get; set; }
}

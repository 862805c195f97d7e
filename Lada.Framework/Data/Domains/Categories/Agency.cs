using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// A branch, post office or other unit of the network (table Agency). Agencies form a tree
/// through ParentId, 0 marking a root; CityId, DistrictId and WardId are Location ids.
/// </summary>
public class Agency : BaseEntityWithKey<int>
{
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int ParentId { get; set; }
    public int DisplayOrder { get; set; }
    public AgencyStatus Status { get; set; }
    public AgencyType AgencyType { get; set; }
    public string? Address { get; set; }
    public int CityId { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }
    public LocationLevelType AddressLevelType { get; set; }
    public int RepresentativeId { get; set; }
    public int ManagerId { get; set; }
    public string? CompanyPhone { get; set; }
    public string? FounderName { get; set; }
    public string? CompanyName { get; set; }
    public string? CompanyTaxCode { get; set; }
}

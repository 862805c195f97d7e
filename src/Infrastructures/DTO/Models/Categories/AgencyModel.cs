/*
 * Carries the agency edit form. It combines company details, a location split into city, district
 * and ward ids, and links to a parent agency, a representative and a manager. The id comes from
 * BaseModel<int>.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

/// <summary>
/// The agency edit form. ManagerName, CityName and WardName are display text filled on read.
/// </summary>
public class AgencyModel : BaseModel<int>
{
    /// <summary>
    /// Codes longer than 16 characters fail validation; a null Code passes, since MaxLength skips
    /// null.
    /// </summary>
    [MaxLength(16)]
    public string? Code { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public int ParentId { get; set; }
    public int DisplayOrder { get; set; }
    public AgencyStatus Status { get; set; }
    public AgencyType AgencyType { get; set; }
    public string? Address { get; set; }
    public int CityId { get; set; }
    public string? CityName { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }
    public string? WardName { get; set; }
    public LocationLevelType AddressLevelType { get; set; }
    public int RepresentativeId { get; set; }
    public int ManagerId { get; set; }
    public string? ManagerName { get; set; }
    public string? CompanyPhone { get; set; }
    public string? FounderName { get; set; }
    public string? CompanyName { get; set; }
    public string? CompanyTaxCode { get; set; }
}

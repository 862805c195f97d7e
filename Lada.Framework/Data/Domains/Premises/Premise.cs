/*
 * Describes a premise considered for an agency. It holds a code and status, a city, district and
 * ward location with its level type, street detail, optional coordinates and map link, and a total
 * score. It also links financial terms, contacts, per-criterion scores and media.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Premises;

/// <summary>
/// A premise scouted for an agency (table Premises): its address, terms, contacts, criterion
/// scores (TotalScore is their sum) and photos.
/// </summary>
public class Premise : BaseEntityWithKey<int>
{
    public string Code { get; set; } = "";
    public PremiseStatus Status { get; set; }
    public int AgencyId { get; set; }
    public Agency? Agency { get; set; }
    public int CityId { get; set; }
    public Location? City { get; set; }
    public int DistrictId { get; set; }
    public Location? District { get; set; }
    public int WardId { get; set; }
    public Location? Ward { get; set; }
    public LocationLevelType AddressLevelType { get; set; }
    public string AddressDetail { get; set; } = "";
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public string? GoogleMapUrl { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// TotalScore is a stored int, not computed from Scores here, so a change to any score also
    /// needs this updated to keep the sum the summary describes.
    /// </summary>
    public int TotalScore { get; set; }
    public PremiseFinancial? Financial { get; set; }
    public ICollection<PremiseContact> Contacts { get; set; } = new List<PremiseContact>();
    public ICollection<PremiseScore> Scores { get; set; } = new List<PremiseScore>();
    public ICollection<PremiseMedia> PremiseMedias { get; set; } = new List<PremiseMedia>();
}

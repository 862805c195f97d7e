/*
 * List row for one customer address, keyed by CustomerId. The location is held both as free text
 * and as city, district and ward ids, with coordinates beside them.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>An address of a customer, as listed.</summary>
public class CustomerAddressItem
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Address { get; set; } = string.Empty;
    public string FullAddress { get; set; } = string.Empty;
    public int CityId { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }
    public string ContactPhoneNumber { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    /// <summary>
    /// Lat and Long are non-nullable doubles, so an address without coordinates reads as 0, not
    /// null.
    /// </summary>
    public double Lat { get; set; }
    public double Long { get; set; }
    public AddressType AddressType { get; set; }
    public string Note { get; set; } = string.Empty;
}

/*
 * Holds one customer address: free text, numeric city, district and ward ids, contact details,
 * coordinates and an AddressType. Only Address and the two contact fields have length caps.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class CustomerAddressModel : BaseModel<int>
{
    [MaxLength(512)]
    public string? Address { get; set; }

    public int CityId { get; set; }
    public int DistrictId { get; set; }
    public int WardId { get; set; }

    [MaxLength(64)]
    public string? ContactPhoneNumber { get; set; }

    [MaxLength(64)]
    public string? ContactName { get; set; }

    /// <summary>
    /// Lat and Long are 0 when not set.
    /// </summary>
    public double Lat { get; set; }
    public double Long { get; set; }
    public AddressType AddressType { get; set; }
    public int CustomerId { get; set; }
    public string FullAddress { get; set; } = "";
    public string Note { get; set; } = "";
}

/*
 * Holds a contact address for an order and checks it in two layers. Attributes require the name,
 * first phone, first address and city, and check that the first phone has 10 to 15 digits.
 * Validate then adds the rules that depend on other fields. It yields one result per failed rule,
 * so a single address can report several errors at once.
 */
using DataAnnotationsExtensions;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

public class OrderAddressModel : IValidatableObject
{
    public int Id { get; set; }

    public int OrderId { get; set; }

    [Required(ErrorMessage = "Tên người liên hệ không để trống")]
    public string Name { get; set; }

    [Required(ErrorMessage = "Số điện thoại không để trống")]
    [RegularExpression(@"^\d{10,15}$", ErrorMessage = "Số điện thoại không hợp lệ")]
    public string PhoneNumber1 { get; set; }

    public string PhoneNumber2 { get; set; }

    [Required(ErrorMessage = "Địa chỉ không để trống")]
    public string Address1 { get; set; }

    public string Address2 { get; set; }

    public AddressType AddressType { get; set; }

    /// <summary>
    /// Defaults to District, so a client that leaves it unset must supply both DistrictId and
    /// WardId.
    /// </summary>
    public LocationLevelType AddressLevelType { get; set; } = LocationLevelType.District;

    /// <summary>
    /// Min(1) is what rejects an unset city, because an int that is never set stays 0.
    /// </summary>
    [Required(ErrorMessage = "Tỉnh / thành phố không để trống")]
    [Min(1, ErrorMessage = "Chọn một Tỉnh / thành phố hợp lệ")]
    public int CityId { get; set; }

    public int DistrictId { get; set; }

    public int WardId { get; set; }

    public string Note { get; set; }

    public double? Lat { get; set; }

    public double? Long { get; set; }

    public int? UpdatedBy { get; set; }

    public string UpdatedByUserName { get; set; }

    /// <summary>
    /// Example: with AddressLevelType District, DistrictId 0 and WardId 0 give two results. With
    /// any other level, DistrictId 0 and WardId 7 give none, because only the ward is checked
    /// there.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // The second phone is optional: null or empty skips the check. Otherwise it must match the
        // same 10-to-15-digit pattern as PhoneNumber1, so 0912345678 passes and +84912345678 fails
        // on the plus sign.
        if (!string.IsNullOrEmpty(PhoneNumber2) && !System.Text.RegularExpressions.Regex.IsMatch(PhoneNumber2, @"^\d{10,15}$"))
        {
            yield return new ValidationResult("Số điện thoại 2 không hợp lệ", new[] { nameof(PhoneNumber2) });
        }

        if (AddressLevelType == LocationLevelType.District) 
        { 
            if (DistrictId <= 0) yield return new ValidationResult("Quận / huyện không để trống", new[] { nameof(DistrictId) });
            if (WardId <= 0) yield return new ValidationResult("Phường xã không để trống", new[] { nameof(WardId) });
        }
        else if (WardId <= 0)
        
        {
            yield return new ValidationResult("Phường xã không để trống", new[] { nameof(WardId) });
        }
    }
}

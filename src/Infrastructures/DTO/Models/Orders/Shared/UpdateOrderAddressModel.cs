using DataAnnotationsExtensions;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;
using System.Collections.Generic;

using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared
{
    public class UpdateOrderAddressModel : IValidatableObject
    {
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Validate Số điện thoại 2 nếu có giá trị
            if (!string.IsNullOrEmpty(PhoneNumber2))
            {
                // The regex allows only 10 to 15 plain digits. A leading +, spaces or dashes fail
                // the check. An empty or null value skips the check entirely.
                if (!System.Text.RegularExpressions.Regex.IsMatch(PhoneNumber2, @"^\d{10,15}$"))
                {
                    yield return new ValidationResult("Số điện thoại 2 không hợp lệ", new[] { nameof(PhoneNumber2) });
                }
            }

            // Validate Quận/Huyện & Phường/Xã dựa theo cấp độ địa chỉ
            if (AddressLevelType == LocationLevelType.Ward)
            {
                // At Ward level both the district and the ward are required. Every other level
                // still requires the ward but not the district.
                if (DistrictId <= 0)
                {
                    yield return new ValidationResult("Quận / huyện không để trống", new[] { nameof(DistrictId) });
                }

                if (WardId <= 0)
                {
                    yield return new ValidationResult("Phường xã không để trống", new[] { nameof(WardId) });
                }
            }
            else
            {
                // Các cấp độ khác vẫn yêu cầu Phường/Xã
                if (WardId <= 0)
                {
                    yield return new ValidationResult("Phường xã không để trống", new[] { nameof(WardId) });
                }
            }
        }

        public int Id { get; set; }
        public int OrderId { get; set; }

        [Required(ErrorMessage = "Tên người liên hệ không để trống")]
        public string? Name { get; set; }

        [Required(ErrorMessage = "Số điện thoại không để trống")]
        [RegularExpression(@"^\d{10,15}$", ErrorMessage = "Số điện thoại không hợp lệ")]
        public string? PhoneNumber1 { get; set; }

        public string? PhoneNumber2 { get; set; }

        [Required(ErrorMessage = "Địa chỉ không để trống")]
        public string? Address1 { get; set; }

        public string? Address2 { get; set; }
        public AddressType AddressType { get; set; }

        /// <summary>
        /// Required never fails on an int, so Min(1) does the real check, and 0 is rejected.
        /// </summary>
        [Required(ErrorMessage = "Tỉnh / thành phố không để trống")]
        [Min(minValue: 1, ErrorMessage = "Chọn một Tỉnh / thành phố hợp lệ")]
        public int CityId { get; set; }

        /// <summary>
        /// No attributes here. Both ids are checked in Validate according to AddressLevelType.
        /// </summary>
        public int DistrictId { get; set; }
        public int WardId { get; set; }

        /// <summary>Tên tỉnh / thành phố (hiển thị readonly)</summary>
        public string CityName { get; set; } = "";

        /// <summary>Tên quận / huyện (hiển thị readonly)</summary>
        public string DistrictName { get; set; } = "";

        /// <summary>Tên phường / xã (hiển thị readonly)</summary>
        public string WardName { get; set; } = "";

        public string? Note { get; set; }
        public int UpdatedBy { get; set; }
        public string? UpdatedByUserName { get; set; }
        public System.DateTimeOffset? ScheduledTime { get; set; }

        /// <summary>Tọa độ đã được nhận diện</summary>
        public double? Lat { get; set; }

        /// <summary>Tọa độ đã được nhận diện</summary>
        public double? Long { get; set; }

        /// <summary>Cấp độ địa chỉ (Tỉnh/Quận/Xã) dùng để validate form động</summary>
        public LocationLevelType AddressLevelType { get; set; } = LocationLevelType.Ward;
    }
}

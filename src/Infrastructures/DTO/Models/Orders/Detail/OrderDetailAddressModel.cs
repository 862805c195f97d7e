/*
 * Carries one order address for the detail view. It implements IAddressCoord over the nullable Lat
 * and Long. It also exposes read-only display strings that are rebuilt from the enum and the
 * scheduled time on each read.
 */
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    public class OrderDetailAddressModel : IAddressCoord
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        /// <summary>
        /// Marking these required forces object initializers to set them, but an empty string still
        /// passes.
        /// </summary>
        public required string Name { get; set; }
        public required string PhoneNumber1 { get; set; }
        public required string PhoneNumber2 { get; set; }
        public required string Address1 { get; set; }
        public required string Address2 { get; set; }
        public AddressType AddressType { get; set; }
        /// <summary>
        /// Recomputed on every read through EnumHelper.GetDescription, so it always follows the
        /// current AddressType.
        /// </summary>
        public string AddressTypeStr => EnumHelper.GetDescription(AddressType);
        /// <summary>FK → NationStateCity.Id</summary>
        public int CityId { get; set; }
        /// <summary>FK → NationStateDistrict.Id</summary>
        public int DistrictId { get; set; }
        /// <summary>FK → NationStateWard.Id</summary>
        public int WardId { get; set; }
        /// <summary>Địa chỉ đầy đủ tiếng Việt</summary>
        public required string FullAddress { get; set; }
        public required string Note { get; set; }
        /// <summary>Vĩ độ</summary>
        public double? Lat { get; set; }
        /// <summary>Kinh độ</summary>
        public double? Long { get; set; }
        /// <summary>Nguồn tọa độ</summary>
        public int CoordSource { get; set; }
        /// <summary>Thời gian hẹn lấy/giao hàng</summary>
        public DateTimeOffset? ScheduledTime { get; set; }
        /// <summary>
        /// Converts to the host's local zone before formatting, so 14:30 UTC shows as 21:30 on a
        /// UTC+7 server; a null time gives "" instead of null.
        /// </summary>
        public string ScheduledTimeStr => ScheduledTime?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "";
    }
}

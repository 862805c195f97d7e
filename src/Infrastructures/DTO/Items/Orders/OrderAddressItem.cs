/*
 * Represents one address attached to an order, with contact phones, address lines, administrative
 * ids, optional coordinates and a scheduled time. It adds derived display text for the address
 * type and schedule, plus a CanEdit flag set by the builder. It implements IAddressCoord alongside
 * BaseModel<int>.
 */
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderAddressItem: BaseModel<int>, IAddressCoord
    {
        public int OrderId { get; set; }
        public string Name { get; set; }
        public string? PhoneNumber1 { get; set; }
        public string? PhoneNumber2 { get; set; }
        public string Address1 { get; set; }
        public string? Address2 { get; set; }
        public AddressType AddressType { get; set; }
        public string AddressTypeStr => AddressType.GetDescription();
        public int CityId { get; set; }
        public int DistrictId { get; set; }
        public int WardId { get; set; }
        public int AddressLevelType { get; set; }
        public string FullAddress { get; set; }
        public string? CityName { get; set; }
        public string? Note { get; set; }
        public double? Lat { get; set; }
        public double? Long { get; set; }
        public int CoordSource { get; set; }
        public DateTimeOffset? ScheduledTime { get; set; } = null;
        /// <summary>
        /// A null ScheduledTime gives an empty string. Otherwise ToLocalTime first converts the
        /// value to the server's local time zone, so the same instant can print differently on
        /// machines in different zones.
        /// </summary>
        public string ScheduledTimeStr => ScheduledTime.HasValue ? ScheduledTime.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : "";
        public bool CanEdit { get; set; }
    }
}

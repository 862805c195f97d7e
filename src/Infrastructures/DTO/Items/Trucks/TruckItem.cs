/*
 * Describes one truck: plate, make and model, payload, cargo dimensions, operating and record
 * status, driver and person in charge, fuel quota, last refill reading and media. Both Str
 * properties are recomputed from their enums on each read.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckItem : BaseItem<int>
    {
        public string? LicensePlate { get; set; }

        public string? Brand { get; set; }

        public string? Model { get; set; }

        public string? AgencyName { get; set; }

        public decimal MaxPayload { get; set; }

        public int CargoLength { get; set; }

        public int CargoWidth { get; set; }

        public int CargoHeight { get; set; }

        public OperatingStatus OperatingStatus { get; set; }

        public string OperatingStatusStr => EnumHelper.GetDescription(OperatingStatus);

        public TruckStatus Status { get; set; }

        public string StatusStr => EnumHelper.GetDescription(Status);

        /// <summary>
        /// A non-nullable int, so a truck with no driver is shown by whatever value the filler
        /// sets, which is zero by default.
        /// </summary>
        public int CurrentDriverId { get; set; }

        public string? PicUserName { get; set; }

        public string? PicFullName { get; set; }

        public int ManufacturingYear { get; set; }

        public string? RegistrationInfo { get; set; }

        public decimal FuelQuotaPer100Km { get; set; }

        public int? LastRefillOdo { get; set; }

        /// <summary>
        /// May be null, unlike the activity item's list, so consumers must check it before
        /// enumerating.
        /// </summary>
        public List<TruckMediaItem>? MediaItems { get; set; }
    }
}

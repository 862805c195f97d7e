/*
 * Create or edit input for one truck, carrying its identity, capacity, statuses and driver, plus
 * media. New uploads arrive in Files alongside a MediaTypes list, while ExistingMediaIds names
 * media that is already stored.
 */
using System.Collections.Generic;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    public class TruckModel : BaseModel<int>
    {
        public string LicensePlate { get; set; }
        public string Brand { get; set; }
        public string Model { get; set; }
        public int AgencyId { get; set; }
        public decimal? MaxPayload { get; set; }
        /// <summary>
        /// The cargo dimensions are whole numbers in an unstated unit, and each one is optional.
        /// </summary>
        public int? CargoLength { get; set; }
        public int? CargoWidth { get; set; }
        public int? CargoHeight { get; set; }
        /// <summary>
        /// Both statuses default to their Available and Active members when omitted.
        /// </summary>
        public OperatingStatus OperatingStatus { get; set; } = OperatingStatus.Available;
        public TruckStatus Status { get; set; } = TruckStatus.Active;
        public int CurrentDriverId { get; set; }
        public int? ManufacturingYear { get; set; }
        public string RegistrationInfo { get; set; }
        /// <summary>Định mức lít dầu / 100 km.</summary>
        public decimal? FuelQuotaPer100Km { get; set; }
        public List<IFormFile> Files { get; set; }
        public List<TruckMediaType> MediaTypes { get; set; }
        public List<int> ExistingMediaIds { get; set; }
    }
}

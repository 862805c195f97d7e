/*
 * One media attachment of a truck activity, linked back through TruckActivityId, with MediaTypeStr
 * derived from MediaType on every read.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckActivityMediaItem : BaseItem<int>
    {
        public int TruckActivityId { get; set; }

        public Guid MediaId { get; set; }

        public string? MediaUrl { get; set; }

        public string? AltText { get; set; }

        public string? Caption { get; set; }

        public TruckActivityMediaType MediaType { get; set; }

        public string MediaTypeStr => EnumHelper.GetDescription(MediaType);

        /// <summary>
        /// Nothing here enforces unique or contiguous order values; sorting is left to the reader.
        /// </summary>
        public int DisplayOrder { get; set; }
    }
}

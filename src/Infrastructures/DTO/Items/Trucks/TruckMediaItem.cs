/*
 * One media file of a truck, with its own Id instead of a base item, a media type whose
 * description is computed on read, and a display order.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckMediaItem
    {
        public int Id { get; set; }

        public Guid MediaId { get; set; }

        public string? MediaUrl { get; set; }

        public TruckMediaType MediaType { get; set; }

        public string MediaTypeStr => EnumHelper.GetDescription(MediaType);

        public int DisplayOrder { get; set; }
    }
}

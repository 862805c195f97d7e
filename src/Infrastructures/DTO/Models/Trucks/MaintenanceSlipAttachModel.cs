/*
 * Links one maintenance record to a media link, which may be null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    public class MaintenanceSlipAttachModel
    {
        public int MaintenanceId { get; set; }
        public int? MediaLinkId { get; set; }
    }
}

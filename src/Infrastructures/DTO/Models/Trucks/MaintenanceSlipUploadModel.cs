/*
 * Form input carrying one uploaded slip file for a given truck.
 */
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    public class MaintenanceSlipUploadModel
    {
        public IFormFile File { get; set; }
        public int TruckId { get; set; }
    }
}

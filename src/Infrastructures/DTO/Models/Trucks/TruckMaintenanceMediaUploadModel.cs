/*
 * Form input that attaches uploaded files to one maintenance record under a single media type.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    public class TruckMaintenanceMediaUploadModel
    {
        public int MaintenanceId { get; set; }

        /// <summary>
        /// 1 = InvoiceInMaintenanceLog, 2 = MaintenancePhoto.
        /// </summary>
        public int MediaType { get; set; } = 1;

        /// <summary>
        /// One MediaType value covers every file in this list.
        /// </summary>
        public List<IFormFile> Files { get; set; } = [];
    }
}

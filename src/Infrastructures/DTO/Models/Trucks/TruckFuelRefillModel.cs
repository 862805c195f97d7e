/*
 * Form input for a fuel refill tied to a truck and an agency, with an odometer reading, a note and
 * uploaded files.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;


namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    public class TruckFuelRefillModel : BaseModel<int>
    {
        public int TruckId { get; set; }
        public int AgencyId { get; set; }

        [Required(ErrorMessage = "Số ODO là bắt buộc")]
        [Range(0, int.MaxValue, ErrorMessage = "Số ODO phải lớn hơn hoặc bằng 0")]
        public int CurrentOdo { get; set; }

        /// <summary>
        /// Note defaults to an empty string and Files to an empty list, so neither starts out null.
        /// </summary>
        [MaxLength(1024)]
        public string Note { get; set; } = "";

        public List<IFormFile> Files { get; set; } = [];
    }
}

using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    /// <summary>
    /// Check-in or check-out input; only TruckId and CurrentOdo carry validation.
    /// </summary>
    public class TruckCheckInOutModel : BaseModel<int>
    {
        /// <summary>
        /// ID của xe tải (BẮT BUỘC)
        /// </summary>
        [Required(ErrorMessage = "ID xe tải là bắt buộc")]
        public int TruckId { get; set; }

        /// <summary>
        /// ID của đại lý (optional)
        /// </summary>
        public int AgencyId { get; set; }

        /// <summary>
        /// Số ODO hiện tại (BẮT BUỘC)
        /// </summary>
        [Required(ErrorMessage = "Số ODO hiện tại là bắt buộc")]
        [Range(0, int.MaxValue, ErrorMessage = "Số ODO phải >= 0")]
        public int CurrentOdo { get; set; }

        /// <summary>
        /// Ghi chú (optional)
        /// </summary>
        [MaxLength(1024)]
        public string Note { get; set; } = string.Empty;

        /// <summary>
        /// Danh sách file ảnh (optional)
        /// </summary>
        public List<IFormFile> Files { get; set; }
    }
}

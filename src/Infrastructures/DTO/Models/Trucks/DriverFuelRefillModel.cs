/*
 * Form input a driver posts for one fuel refill. It combines an odometer reading, money amounts,
 * time, payment method, station text and uploaded files. Because it carries IFormFile values, it
 * is bound from a multipart form request rather than a JSON body.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks
{
    /// <summary>
    /// DTO dùng cho Driver khi đổ dầu.
    /// FuelCardId và QrCode là optional.
    /// </summary>
    public class DriverFuelRefillModel : BaseModel<int>
    {
        public int? FuelCardId { get; set; }
        
        [MaxLength(100)]
        public string? QrCode { get; set; }
        
        /// <summary>
        /// The range includes 0. Required adds nothing for a non-nullable int, because an int can
        /// never be null.
        /// </summary>
        [Required(ErrorMessage = "Số ODO hiện tại là bắt buộc")]
        [Range(0, int.MaxValue, ErrorMessage = "Số ODO phải lớn hơn hoặc bằng 0")]
        public int CurrentOdo { get; set; }
        
        /// <summary>Tổng tiền thanh toán lần đổ dầu (VNĐ)</summary>
        [Required(ErrorMessage = "Số tiền đổ dầu là bắt buộc")]
        [Range(0, double.MaxValue, ErrorMessage = "Số tiền phải lớn hơn 0")]
        public decimal Amount { get; set; }
        
        /// <summary>Đơn giá dầu (VNĐ/lít)</summary>
        [Required(ErrorMessage = "Đơn giá dầu là bắt buộc")]
        [Range(0, double.MaxValue, ErrorMessage = "Đơn giá phải lớn hơn 0")]
        public decimal UnitPrice { get; set; }
        
        /// <summary>
        /// Required never fails on a DateTimeOffset, so an omitted time binds as
        /// DateTimeOffset.MinValue.
        /// </summary>
        [Required(ErrorMessage = "Thời gian đổ dầu là bắt buộc")]
        public DateTimeOffset RefillTime { get; set; }
        
        /// <summary>
        /// Defaults to Cash when the request leaves it out.
        /// </summary>
        [Required]
        public FuelRefillPaymentMethod PaymentMethod { get; set; } = FuelRefillPaymentMethod.Cash;
        
        [MaxLength(256)]
        public string StationName { get; set; } = string.Empty;
        
        [MaxLength(512)]
        public string StationAddress { get; set; } = string.Empty;
        
        [MaxLength(1024)]
        public string Notes { get; set; } = string.Empty;
        
        /// <summary>
        /// Both lists start empty rather than null, so a request without attachments still yields
        /// usable lists.
        /// </summary>
        public List<IFormFile> Files { get; set; } = [];
        public List<TruckActivityMediaType> MediaTypes { get; set; } = [];
    }
}

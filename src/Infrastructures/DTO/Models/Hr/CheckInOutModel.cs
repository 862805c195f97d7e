using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

/// <summary>
/// Check-in or check-out request with the odometer reading.
/// </summary>
public class CheckInOutModel
{
    /// <summary>
    /// Null AttendanceId means no attendance record is referenced yet.
    /// </summary>
    public int UserId { get; set; }
    public Guid? AttendanceId { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
    // Số ODO (bắt buộc cho Check In / Check Out)
    [Required(ErrorMessage = "Số ODO hiện tại là bắt buộc")]
    [Range(0, int.MaxValue, ErrorMessage = "Số ODO phải >= 0")]
    public int Odo { get; set; }
    
    // Media (bắt buộc cho Check Out)
    public List<IFormFile>? MediaFiles { get; set; }
}

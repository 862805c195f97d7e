/*
 * Targets an existing attendance record by Guid, giving a check-out time, an optional odometer
 * reading and media files that may be null.
 */
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class ManualCheckOutModel
{
    public Guid AttendanceId { get; set; }
    public DateTimeOffset CheckOutTime { get; set; }
    public int? CheckOutOdo { get; set; }
    public List<IFormFile>? MediaFiles { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

/*
 * Carries a batch of uploaded form files for one attendance record, tagged with a media type and
 * the user making the update.
 */
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class AttendanceMediaModel
{
    public List<IFormFile> Files { get; set; }
    public Guid AttendanceId { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
    public AttendanceMediaType AttendanceMediaType { get; set; }
}

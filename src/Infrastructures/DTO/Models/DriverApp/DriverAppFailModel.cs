/*
 * Carries a failure report with a reason, a type and uploaded media.
 */
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

public class DriverAppFailModel : BaseModel<int>
{
    /// <summary>
    /// The new modifier hides an inherited Reason member.
    /// </summary>
    public new string? Reason { get; set; }

    public DriverAppFailType Type { get; set; }

    public List<IFormFile>? MediaList { get; set; }
}

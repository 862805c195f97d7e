/*
 * Carries a delivery update with an agency id and an optional list of uploaded media files.
 */
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

public class DriverAppDeliveryModel : BaseModel<int>
{
    public int AgencyId { get; set; }

    public List<IFormFile>? MediaList { get; set; }
}

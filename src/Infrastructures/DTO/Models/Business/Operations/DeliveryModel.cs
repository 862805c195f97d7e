/*
 * Input for a delivery operation: the agency involved and the media files uploaded with the form.
 */
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations;

public class DeliveryModel : BaseModel<int>
{
    public int AgencyId { get; set; }
    public List<IFormFile> MediaList { get; set; }
}

/*
 * Input for a pickup operation with uploaded media; CollectedAmount is nullable, so null means no
 * amount was sent.
 */
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations;

public class PickupModel : BaseModel<int>
{
    public int AgencyId { get; set; }
    public List<IFormFile> MediaList { get; set; }
    public decimal? CollectedAmount { get; set; }
}

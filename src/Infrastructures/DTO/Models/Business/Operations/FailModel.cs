/*
 * Input for recording a failed operation: a free-text reason and a failure type.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations;

public class FailModel : BaseModel<int>
{
    public string Reason { get; set; }
    public FailType Type { get; set; }
}

/*
 * Holds one customer property: a PropType tag and an optional string value.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

public class CustomerPropModel : BaseModel<int>
{
    public PropType PropType { get; set; }
    public string? Value { get; set; }
}

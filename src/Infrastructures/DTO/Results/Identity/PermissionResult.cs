/*
 * Carries a permission's integer Id beside BaseResult's fields.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Identity;

public class PermissionResult : BaseResult
{
    public int Id { get; set; }
}

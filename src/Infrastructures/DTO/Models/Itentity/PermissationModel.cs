/*
 * PermissionRoleModel pairs an Id with role ids and its creator, while PermissionModel describes a
 * named permission with role ids, active by default.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;

public class PermissionRoleModel
{
    public int Id { get; set; }
    public int CreatedBy { get; set; }
    public List<int> RoleIds { get; set; } = new();
    public string CreatedByUserName { get; set; } = "";
}

public class PermissionModel : BaseModel<int>
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public List<int> RoleIds { get; set; } = new();

    public bool IsActive { get; set; } = true;
}

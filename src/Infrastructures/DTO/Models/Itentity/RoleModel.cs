/*
 * Carries a role's id, name and description together with the user making the update.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;

public class RoleModel
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

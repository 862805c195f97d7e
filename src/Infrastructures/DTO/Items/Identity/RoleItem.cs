/*
 * Adds a role's name and description to the members inherited from BaseItem<int>.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;

public class RoleItem : BaseItem<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}

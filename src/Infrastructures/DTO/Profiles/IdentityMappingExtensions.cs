/*
 * Extension methods that turn User and Role entities into item and model DTOs, each by one call to
 * the generic MapTo with the entity type and the target DTO type.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Lada.Framework.Data.Domains.Identity;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class IdentityMappingExtensions
{
    public static UserOptionItem ToOptionItem(this User entity)
        => entity.MapTo<User, UserOptionItem>();

    public static StaffItem ToStaffItem(this User entity)
        => entity.MapTo<User, StaffItem>();

    public static StaffModel ToStaffModel(this User entity)
        => entity.MapTo<User, StaffModel>();

    /// <summary>
    /// Role methods use the short names ToItem and ToModel, because Role has only one item and one
    /// model target.
    /// </summary>
    public static RoleItem ToItem(this Role entity)
        => entity.MapTo<Role, RoleItem>();

    public static RoleModel ToModel(this Role entity)
        => entity.MapTo<Role, RoleModel>();
}

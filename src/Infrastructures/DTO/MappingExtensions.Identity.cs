/*
 * Extension wrappers that convert identity users and roles, and call-path settings, between
 * entities, items and models. Each call is forwarded to the static helpers in
 * Profiles.IdentityMappingExtensions and Profiles.CallPathMappingExtensions. A user can become an
 * option item, a staff item or a staff model. A call path goes both ways: to a model, item or
 * get-all item, and from a model back to an entity. The wrappers hold no state and add no logic,
 * so each result is whatever its helper returns.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    /// <summary>
    /// The identity and call path wrappers of MappingExtensions, apart from the other domains'
    /// so that the sign-in and settings services compile without waiting on every part.
    /// </summary>
    public static partial class MappingExtensions
    {
        #region Identity
        #region User
        #region ToItem
        public static Items.Identity.UserOptionItem ToOptionItem(this Lada.Framework.Data.Domains.Identity.User entity)
        {
            // Named in full: written as entity.ToOptionItem(), the call would bind to this same
            // method and recurse.
            return Profiles.IdentityMappingExtensions.ToOptionItem(entity);
        }

        public static Items.Identity.StaffItem ToStaffItem(this Lada.Framework.Data.Domains.Identity.User entity)
        {
            return Profiles.IdentityMappingExtensions.ToStaffItem(entity);
        }

        public static Models.Users.StaffModel ToStaffModel(this Lada.Framework.Data.Domains.Identity.User entity)
        {
            return Profiles.IdentityMappingExtensions.ToStaffModel(entity);
        }
        #endregion

        #region RoleItem
        public static Items.Identity.RoleItem ToItem(this Lada.Framework.Data.Domains.Identity.Role entity)
        {
            return Profiles.IdentityMappingExtensions.ToItem(entity);
        }
        #endregion

        #region Role
        public static Models.Itentity.RoleModel ToModel(this Lada.Framework.Data.Domains.Identity.Role entity)
        {
            return Profiles.IdentityMappingExtensions.ToModel(entity);
        }
        #endregion
        #endregion
        #endregion

        #region CallPath

        /// <summary>
        /// CallPathModel resolves through the Models.Settings using at the top, while the item
        /// types below are written with their Items.Settings path.
        /// </summary>
        public static CallPathModel ToModel(this Lada.Framework.Data.Domains.Settings.CallPath entity)
        {
            return Profiles.CallPathMappingExtensions.ToModel(entity);
        }

        public static Items.Settings.CallPathItem ToItem(this Lada.Framework.Data.Domains.Settings.CallPath entity)
        {
            return Profiles.CallPathMappingExtensions.ToItem(entity);
        }

        public static Items.Settings.CallPathGetAllItem ToGetAllItem(this Lada.Framework.Data.Domains.Settings.CallPath entity)
        {
            return Profiles.CallPathMappingExtensions.ToGetAllItem(entity);
        }

        public static Lada.Framework.Data.Domains.Settings.CallPath ToEntity(this CallPathModel model)
        {
            return Profiles.CallPathMappingExtensions.ToEntity(model);
        }

        #endregion
    }
}

/*
 * Maps permissions field by field in both directions between the identity Permission entity and
 * PermissionModel, without touching any store.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Lada.Framework.Data.Domains.Identity;

namespace Soldevel.BackEnd.Infrastructures.Extensions
{
    public static class PermissionExtensions
    {
        public static Permission ToEntity(this PermissionModel model)
        {
            return new Permission
            {
                Id = model.Id,
                Name = model.Name,
                Description = model.Description,
                IsActive = model.IsActive,
                CreatedTime = model.CreatedTime ?? DateTimeOffset.UtcNow,
                UpdatedTime = model.UpdatedTime ?? DateTimeOffset.UtcNow,
                CreatedBy = model.CreatedBy,
                CreatedByUserName = model.CreatedByUserName,
                UpdatedBy = model.UpdatedBy,
                UpdatedByUserName = model.UpdatedByUserName
            };
        }

        /// <summary>
        /// Every field is copied as it is, with no defaults applied in this direction, so only
        /// ToEntity fills in missing times.
        /// </summary>
        public static PermissionModel ToModel(this Permission entity)
        {
            return new PermissionModel
            {
                Id = entity.Id,
                Name = entity.Name,
                Description = entity.Description,
                IsActive = entity.IsActive,
                CreatedTime = entity.CreatedTime,
                UpdatedTime = entity.UpdatedTime,
                CreatedBy = entity.CreatedBy,
                CreatedByUserName = entity.CreatedByUserName,
                UpdatedBy = entity.UpdatedBy,
                UpdatedByUserName = entity.UpdatedByUserName
            };
        }
    }
}

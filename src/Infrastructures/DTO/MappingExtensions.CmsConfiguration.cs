using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Cms Configuration

        #region ScriptConfig

        /// <summary>
        /// Convert entity to ScriptConfigModel
        /// </summary>
        /// <param name="entity">ScriptConfig entity</param>
        /// <returns>ScriptConfigModel</returns>
        public static Models.Cms.ScriptConfigModel ToModel(this Lada.Framework.Data.Domains.Cms.ScriptConfig entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Cms.ScriptConfig, Models.Cms.ScriptConfigModel>();
        }

        /// <summary>
        /// Convert entity to ScriptConfigItem
        /// </summary>
        /// <param name="entity">ScriptConfig entity</param>
        /// <returns>ScriptConfigItem</returns>
        public static Items.Cms.ScriptConfigItem ToItem(this Lada.Framework.Data.Domains.Cms.ScriptConfig entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Cms.ScriptConfig, Items.Cms.ScriptConfigItem>();
        }

        /// <summary>
        /// Convert ScriptConfigModel to entity
        /// </summary>
        /// <param name="model">ScriptConfigModel</param>
        /// <returns>ScriptConfig entity</returns>
        public static Lada.Framework.Data.Domains.Cms.ScriptConfig ToEntity(this Models.Cms.ScriptConfigModel model)
        {
            return model.MapTo<Models.Cms.ScriptConfigModel, Lada.Framework.Data.Domains.Cms.ScriptConfig>();
        }

        #endregion

        #endregion
    }
}

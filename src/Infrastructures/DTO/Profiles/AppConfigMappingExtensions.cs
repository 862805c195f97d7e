/*
 * Conversions for AppConfig: one to the read-only item DTO, and a round trip between the entity
 * and CreateAppConfigModel for create and edit. Each one forwards to the generic MapTo extension.
 */
using Lada.Framework.Data.Domains;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AppConfig;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public static class AppConfigMappingExtensions
    {
        public static AppConfigItem ToItem(this AppConfig entity) => entity.MapTo<AppConfig, AppConfigItem>();
        /// <summary>
        /// Filling the create model from an existing entity lets an edit form start from stored
        /// values, and ToEntity below maps it back.
        /// </summary>
        public static CreateAppConfigModel ToModel(this AppConfig entity) => entity.MapTo<AppConfig, CreateAppConfigModel>();
        public static AppConfig ToEntity(this CreateAppConfigModel model) => model.MapTo<CreateAppConfigModel, AppConfig>();
    }
}

/*
 * AutoMapper profile that registers the three AppConfig maps. None has member overrides, so
 * members are matched by name under AutoMapper's default conventions.
 */
using AutoMapper;
using Lada.Framework.Data.Domains;
using Soldevel.BackEnd.Infrastructures.DTO.Items.AppConfig;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public class AppConfigMappingProfile : Profile
    {
        public AppConfigMappingProfile()
        {
            CreateMap<AppConfig, AppConfigItem>();
            CreateMap<AppConfig, CreateAppConfigModel>();
            // No members are ignored here, so every same-named member of the model is written onto
            // the entity.
            CreateMap<CreateAppConfigModel, AppConfig>();
        }
    }
}

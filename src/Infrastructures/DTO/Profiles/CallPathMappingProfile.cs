/*
 * An AutoMapper profile whose constructor declares how CallPath and CallPathVersion entities map
 * to list items and edit models. Each CreateMap call adds one direction. ReverseMap also adds the
 * model-to-entity direction for the two model maps.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Lada.Framework.Data.Domains.Settings;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public class CallPathMappingProfile : Profile
{
    public CallPathMappingProfile()
    {
        // CallPath -> CallPathItem
        CreateMap<CallPath, CallPathItem>()
            .ForMember(dest => dest.Version, opt => opt.MapFrom(src => src.CallPathVersion != null ? src.CallPathVersion.Version : ""))
            .ForMember(dest => dest.Build, opt => opt.MapFrom(src => src.CallPathVersion != null ? src.CallPathVersion.Build : ""))
            .ForMember(dest => dest.Domain, opt => opt.MapFrom(src => src.CallPathVersion != null ? src.CallPathVersion.Domain : ""));

        // CallPath -> CallPathModel
        CreateMap<CallPath, CallPathModel>()
            .ForMember(dest => dest.Version, opt => opt.MapFrom(src => src.CallPathVersion != null ? src.CallPathVersion.Version : ""))
            .ForMember(dest => dest.Build, opt => opt.MapFrom(src => src.CallPathVersion != null ? src.CallPathVersion.Build : ""))
            .ForMember(dest => dest.Domain, opt => opt.MapFrom(src => src.CallPathVersion != null ? src.CallPathVersion.Domain : ""))
            .ReverseMap();

        // CallPathVersion -> CallPathVersionItem
        CreateMap<CallPathVersion, CallPathVersionItem>()
            .ForMember(dest => dest.CallPathCount, opt => opt.MapFrom(src => src.CallPaths != null ? src.CallPaths.Count : 0));

        // CallPathVersion -> CallPathVersionModel
        CreateMap<CallPathVersion, CallPathVersionModel>().ReverseMap();

        // CallPath -> CallPathGetAllItem (Composite Path)
        CreateMap<CallPath, CallPathGetAllItem>()
            .ForMember(dest => dest.Path, opt => opt.MapFrom(src => src.CallPathVersion.Domain + src.RelativePath));
    }
}

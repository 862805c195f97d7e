using AutoMapper;
using Lada.Framework.Data.Domains.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// The agency maps the ToItem/ToModel/ToEntity shortcuts call. The list row shows user names as
/// CreatedBy/UpdatedBy; the location and manager names are filled by the service.
/// </summary>
public class AgencyMappingProfile : Profile
{
    public AgencyMappingProfile()
    {
        CreateMap<Agency, AgencyItem>()
            .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedByUserName))
            .ForMember(dest => dest.UpdatedBy, opt => opt.MapFrom(src => src.UpdatedByUserName))
            .ForMember(dest => dest.City, opt => opt.Ignore())
            .ForMember(dest => dest.District, opt => opt.Ignore())
            .ForMember(dest => dest.Ward, opt => opt.Ignore())
            .ForMember(dest => dest.ManagerName, opt => opt.Ignore());
        CreateMap<Agency, AgencyModel>()
            .ForMember(dest => dest.CityName, opt => opt.Ignore())
            .ForMember(dest => dest.WardName, opt => opt.Ignore())
            .ForMember(dest => dest.ManagerName, opt => opt.Ignore());
        CreateMap<AgencyModel, Agency>();
    }
}

/*
 * AutoMapper profile mapping KPI metrics and assignments to read items, to edit models and back.
 * Enum fields become display strings through GetDescription, and the model-to-entity maps leave
 * the key and fields set elsewhere untouched.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public class KpiMappingProfile : Profile
{
    public KpiMappingProfile()
    {
        CreateMap<KpiMetric, KpiMetricItem>()
            .ForMember(dest => dest.DirectionStr, opt => opt.MapFrom(src => src.Direction.GetDescription()))
            .ForMember(dest => dest.ApplicableToStr, opt => opt.MapFrom(src => src.ApplicableTo.GetDescription()))
            .ForMember(dest => dest.SourceTypeStr, opt => opt.MapFrom(src => src.SourceType.GetDescription()));

        CreateMap<KpiMetric, KpiMetricModel>();
        
        // Id is ignored, so mapping a model onto an entity never changes its key.
        CreateMap<KpiMetricModel, KpiMetric>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        // Metric may be null, as when it was not loaded; code, name and unit then become empty
        // strings instead of throwing.
        CreateMap<KpiAssignment, KpiAssignmentItem>()
            .ForMember(dest => dest.MetricCode, opt => opt.MapFrom(src => src.Metric != null ? src.Metric.Code : string.Empty))
            .ForMember(dest => dest.MetricName, opt => opt.MapFrom(src => src.Metric != null ? src.Metric.Name : string.Empty))
            .ForMember(dest => dest.MetricUnit, opt => opt.MapFrom(src => src.Metric != null ? src.Metric.Unit : string.Empty))
            .ForMember(dest => dest.SubjectKindStr, opt => opt.MapFrom(src => src.SubjectKind.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()));
            
        CreateMap<KpiAssignment, KpiAssignmentModel>();
        
        // Id, Metric, Status and AssignedById are ignored, so mapping onto an existing assignment
        // keeps their values, and a new one gets their defaults.
        CreateMap<KpiAssignmentModel, KpiAssignment>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.Metric, opt => opt.Ignore())
            .ForMember(dest => dest.Status, opt => opt.Ignore())
            .ForMember(dest => dest.AssignedById, opt => opt.Ignore());
    }
}

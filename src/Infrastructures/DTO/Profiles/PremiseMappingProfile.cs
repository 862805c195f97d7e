/*
 * Registers the premise maps between entities, list items, detail results and form models. Item
 * and score maps take names from the loaded Agency, City, District, Ward, Criteria and
 * SelectedOption. When one of these is absent they fall back to empty text, null or the enum
 * default. Form-to-entity maps ignore child collections and navigations, so a form never replaces
 * them. Scoring criteria and their options are mapped as separate pairs in both directions.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Premises;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// The maps PremiseMappingExtensions calls. Navigations and child lists are never written from a
/// form: the service syncs contacts, scores, photos and terms itself.
/// </summary>
public class PremiseMappingProfile : Profile
{
    public PremiseMappingProfile()
    {
        // Each of the four place names is empty when its navigation is not loaded or not set.
        CreateMap<Premise, PremiseItem>()
            .ForMember(dest => dest.AgencyName, opt => opt.MapFrom(src => src.Agency != null ? src.Agency.Name : ""))
            .ForMember(dest => dest.CityName, opt => opt.MapFrom(src => src.City != null ? src.City.Name : ""))
            .ForMember(dest => dest.DistrictName, opt => opt.MapFrom(src => src.District != null ? src.District.Name : ""))
            .ForMember(dest => dest.WardName, opt => opt.MapFrom(src => src.Ward != null ? src.Ward.Name : ""));
        // Financial, Contacts, Scores and PremiseMedias are ignored, so mapping a form onto an
        // existing premise leaves those collections and the financial record as they were.
        CreateMap<PremiseModel, Premise>()
            .ForMember(dest => dest.Financial, opt => opt.Ignore())
            .ForMember(dest => dest.Contacts, opt => opt.Ignore())
            .ForMember(dest => dest.Scores, opt => opt.Ignore())
            .ForMember(dest => dest.PremiseMedias, opt => opt.Ignore());

        // The financial record maps by names in both directions.
        CreateMap<PremiseFinancial, PremiseFinancialDetail>();
        CreateMap<PremiseFinancialModel, PremiseFinancial>();

        CreateMap<PremiseContact, PremiseContactDetail>();
        CreateMap<PremiseContact, PremiseContactItem>();
        // Id is ignored, so mapping onto an existing contact keeps its key and a new contact keeps
        // the default.
        CreateMap<PremiseContactModel, PremiseContact>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        // With no Criteria, CriteriaType is the enum's default value and CriteriaName is empty.
        // With no SelectedOption the label is null.
        CreateMap<PremiseScore, PremiseScoreDetail>()
            .ForMember(dest => dest.CriteriaName, opt => opt.MapFrom(src => src.Criteria != null ? src.Criteria.Name : ""))
            .ForMember(dest => dest.CriteriaType, opt => opt.MapFrom(src => src.Criteria != null ? src.Criteria.CriteriaType : default))
            .ForMember(dest => dest.SelectedOptionLabel, opt => opt.MapFrom(src => src.SelectedOption != null ? src.SelectedOption.Label : null));
        // Same member rules as the detail map; a change to one must be repeated in the other.
        CreateMap<PremiseScore, PremiseScoreItem>()
            .ForMember(dest => dest.CriteriaName, opt => opt.MapFrom(src => src.Criteria != null ? src.Criteria.Name : ""))
            .ForMember(dest => dest.CriteriaType, opt => opt.MapFrom(src => src.Criteria != null ? src.Criteria.CriteriaType : default))
            .ForMember(dest => dest.SelectedOptionLabel, opt => opt.MapFrom(src => src.SelectedOption != null ? src.SelectedOption.Label : null));

        // Deleted options are skipped and the rest are sorted by DisplayOrder, then each goes
        // through the option item map below. For example, options with DisplayOrder 2, 1 and a
        // deleted 0 come out as 1, 2.
        CreateMap<PremiseScoringCriteria, PremiseScoringCriteriaItem>()
            .ForMember(dest => dest.Options, opt => opt.MapFrom(src => src.Options.Where(o => !o.IsDeleted).OrderBy(o => o.DisplayOrder)));
        // Options are ignored in both directions, so criteria and their options are copied as
        // separate steps.
        CreateMap<PremiseScoringCriteria, PremiseScoringCriteriaModel>()
            .ForMember(dest => dest.Options, opt => opt.Ignore());
        CreateMap<PremiseScoringCriteriaModel, PremiseScoringCriteria>()
            .ForMember(dest => dest.Options, opt => opt.Ignore());

        CreateMap<PremiseScoringOption, PremiseScoringOptionItem>();
        CreateMap<PremiseScoringOption, PremiseScoringOptionModel>();
        // Criteria is ignored, so an option form never replaces the criteria navigation.
        CreateMap<PremiseScoringOptionModel, PremiseScoringOption>()
            .ForMember(dest => dest.Criteria, opt => opt.Ignore());
    }
}

/*
 * Registers the promotion maps for programs, conditions, codes, reward rules, usage logs, wallets
 * and wallet logs. Enum fields are shown through their descriptions, and on some items they are
 * also copied as int values. Names come from the loaded program or customer, with a fallback when
 * it is absent. Program and code forms map both ways by member names, except that a program form
 * never writes Conditions or Codes.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// AutoMapper profile for promotion programs, codes, reward rules, usage logs and wallets. Display
/// texts come from the enums' descriptions; a program's conditions are mapped one by one by the
/// program service, so the program map leaves them alone.
/// </summary>
public class PromotionsMappingProfile : Profile
{
    public PromotionsMappingProfile()
    {
        // CodeCount counts codes whose IsDeleted is false, and is 0 when Codes is null.
        CreateMap<PromotionProgram, PromotionProgramItem>()
            .ForMember(dest => dest.PromotionTypeDisplay, opt => opt.MapFrom(src => src.PromotionType.GetDescription()))
            .ForMember(dest => dest.StatusDisplay, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.CodeCount, opt => opt.MapFrom(src => src.Codes != null ? src.Codes.Count(c => !c.IsDeleted) : 0));
        // Conditions and Codes are ignored, so saving a program form leaves the existing
        // collections untouched.
        CreateMap<PromotionProgramModel, PromotionProgram>()
            .ForMember(dest => dest.Conditions, opt => opt.Ignore())
            .ForMember(dest => dest.Codes, opt => opt.Ignore());
        // Entity back to form, by names, for editing.
        CreateMap<PromotionProgram, PromotionProgramModel>();
        CreateMap<PromotionConditionModel, PromotionCondition>();
        CreateMap<PromotionCondition, PromotionConditionModel>();

        // ProgramName is empty when no program is loaded. AssignedCustomerName is ignored and left
        // to the caller.
        CreateMap<PromotionCode, PromotionCodeItem>()
            .ForMember(dest => dest.ProgramName, opt => opt.MapFrom(src => src.PromotionProgram != null ? src.PromotionProgram.Name : string.Empty))
            .ForMember(dest => dest.AssignedCustomerName, opt => opt.Ignore())
            .ForMember(dest => dest.StatusDisplay, opt => opt.MapFrom(src => src.Status.GetDescription()));
        CreateMap<PromotionCodeModel, PromotionCode>();
        CreateMap<PromotionCode, PromotionCodeModel>();

        CreateMap<PromotionRewardRuleModel, PromotionRewardRule>();
        CreateMap<PromotionRewardRule, PromotionRewardRuleModel>();
        // RewardType is copied as its int value, next to its description.
        CreateMap<PromotionRewardRule, PromotionRewardRuleItem>()
            .ForMember(dest => dest.RewardType, opt => opt.MapFrom(src => (int)src.RewardType))
            .ForMember(dest => dest.RewardTypeDisplay, opt => opt.MapFrom(src => src.RewardType.GetDescription()));

        // Unlike the code item, a missing program gives a null ProgramName here.
        CreateMap<PromotionUsageLog, PromotionUsageLogItem>()
            .ForMember(dest => dest.ProgramName, opt => opt.MapFrom(src => src.PromotionProgram != null ? src.PromotionProgram.Name : null));

        // CreatedTime is cast to DateTimeOffset? so HasValue can choose between LocalDateTime (the
        // instant in the server's local zone) and null. Status is carried both as an int and as
        // its description.
        CreateMap<PromotionWallet, PromotionWalletItem>()
            .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : null))
            .ForMember(dest => dest.Status, opt => opt.MapFrom(src => (int)src.Status))
            .ForMember(dest => dest.StatusDisplay, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => ((DateTimeOffset?)src.CreatedTime).HasValue ? ((DateTimeOffset?)src.CreatedTime).Value.LocalDateTime : (DateTime?)null));
        // Same int, description and CreatedTime handling as the wallet item, with ProgramName null
        // when no program is loaded.
        CreateMap<PromotionWalletLog, PromotionWalletLogItem>()
            .ForMember(dest => dest.TransactionType, opt => opt.MapFrom(src => (int)src.TransactionType))
            .ForMember(dest => dest.TransactionTypeDisplay, opt => opt.MapFrom(src => src.TransactionType.GetDescription()))
            .ForMember(dest => dest.ProgramName, opt => opt.MapFrom(src => src.PromotionProgram != null ? src.PromotionProgram.Name : null))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => ((DateTimeOffset?)src.CreatedTime).HasValue ? ((DateTimeOffset?)src.CreatedTime).Value.LocalDateTime : (DateTime?)null));
    }
}

/*
 * Declares AutoMapper maps between reward/penalty ticket entities and their list items and form
 * models, in both directions, plus a one-way map from auto-penalty configs to list items. Members
 * not configured here map by matching names. The custom members below flatten the related user
 * onto the item and replace null source values with defaults.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Lada.Framework.Data.Domains.Rewards;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// AutoMapper profile for Reward/Penalty entity↔DTO mappings
/// </summary>
public class RewardPenaltyMappingProfile : Profile
{
    /// <summary>
    /// The list-item maps never pass a null on. A missing User gives an empty FullName and
    /// UserName, and a null CreatedTime becomes DateTimeOffset.MinValue. A config whose Levels is
    /// null gets LevelCount 0.
    /// </summary>
    public RewardPenaltyMappingProfile()
    {
        // RewardPenaltyTicket entity → Item (for list views)
        CreateMap<RewardPenaltyTicket, RewardPenaltyTicketItem>()
            .ForMember(dest => dest.FullName,
                opt => opt.MapFrom(src => src.User != null ? src.User.FullName : string.Empty))
            .ForMember(dest => dest.UserName,
                opt => opt.MapFrom(src => src.User != null ? src.User.UserName : string.Empty));

        // RewardPenaltyTicketItem → entity
        CreateMap<RewardPenaltyTicketItem, RewardPenaltyTicket>();

        // RewardPenaltyTicket entity → Model (for edit forms)
        CreateMap<RewardPenaltyTicket, RewardPenaltyTicketModel>();

        // RewardPenaltyTicketModel → entity (for create/update)
        CreateMap<RewardPenaltyTicketModel, RewardPenaltyTicket>();

        // AutoPenaltyConfig entity → Item
        CreateMap<AutoPenaltyConfig, AutoPenaltyConfigItem>()
            .ForMember(dest => dest.CreatedTime,
                opt => opt.MapFrom(src => src.CreatedTime ?? DateTimeOffset.MinValue))
            .ForMember(dest => dest.CreatedByUserName,
                opt => opt.MapFrom(src => src.CreatedByUserName ?? string.Empty))
            .ForMember(dest => dest.LevelCount,
                opt => opt.MapFrom(src => src.Levels != null ? src.Levels.Count : 0));
    }
}

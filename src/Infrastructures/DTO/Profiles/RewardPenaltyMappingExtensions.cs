using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Lada.Framework.Data.Domains.Rewards;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// Mapping extension methods for Reward/Penalty entity and DTOs
/// </summary>
public static class RewardPenaltyMappingExtensions
{
    /// <summary>
    /// Maps RewardPenaltyTicket entity to RewardPenaltyTicketItem for list views
    /// </summary>
    public static RewardPenaltyTicketItem ToItem(this RewardPenaltyTicket entity)
    {
        // MapTo is an extension defined elsewhere; these wrappers fix the source and destination
        // types so each call site cannot pick the wrong pair. Each pair needs a matching CreateMap
        // in RewardPenaltyMappingProfile, or the mapping fails at run time. ToEntity builds a new
        // ticket rather than updating a tracked one.
        return entity.MapTo<RewardPenaltyTicket, RewardPenaltyTicketItem>();
    }

    /// <summary>
    /// Maps RewardPenaltyTicket entity to RewardPenaltyTicketModel for edit forms
    /// </summary>
    public static RewardPenaltyTicketModel ToModel(this RewardPenaltyTicket entity)
    {
        return entity.MapTo<RewardPenaltyTicket, RewardPenaltyTicketModel>();
    }

    /// <summary>
    /// Maps RewardPenaltyTicketModel to RewardPenaltyTicket entity for create/update
    /// </summary>
    public static RewardPenaltyTicket ToEntity(this RewardPenaltyTicketModel model)
    {
        return model.MapTo<RewardPenaltyTicketModel, RewardPenaltyTicket>();
    }

    /// <summary>
    /// Maps AutoPenaltyConfig entity to AutoPenaltyConfigItem for list views
    /// </summary>
    public static AutoPenaltyConfigItem ToItem(this AutoPenaltyConfig entity)
    {
        return entity.MapTo<AutoPenaltyConfig, AutoPenaltyConfigItem>();
    }
}

/*
 * Converts reward and penalty tickets in both directions through direct MapTo calls: entity to
 * item or model, and item or model back to entity. No profile helper sits between them, so each
 * method's result rests only on the map for its type pair.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region RewardPenaltyTicket

        public static Items.Rewards.RewardPenaltyTicketItem ToItem(this Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket, Items.Rewards.RewardPenaltyTicketItem>();
        }

        /// <summary>
        /// Maps from an item type back to the entity. Only members that the item carries and that
        /// the map configures reach the entity.
        /// </summary>
        public static Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket ToEntity(this Items.Rewards.RewardPenaltyTicketItem item)
        {
            return item.MapTo<Items.Rewards.RewardPenaltyTicketItem, Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket>();
        }

        /// <summary>
        /// RewardPenaltyTicketModel is unqualified because the Models.Rewards using at the top
        /// brings it in.
        /// </summary>
        public static RewardPenaltyTicketModel ToModel(this Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket, RewardPenaltyTicketModel>();
        }

        /// <summary>
        /// Overloads the ToEntity that takes an item; the argument's static type, item or
        /// RewardPenaltyTicketModel, picks which map runs.
        /// </summary>
        public static Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket ToEntity(this RewardPenaltyTicketModel model)
        {
            return model.MapTo<RewardPenaltyTicketModel, Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket>();
        }

        #endregion
    }
}

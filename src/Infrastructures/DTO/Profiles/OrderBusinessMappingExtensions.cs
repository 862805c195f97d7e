/*
 * Applies the same extension-method pattern to order fail reasons. ToItem and ToModel build DTOs
 * from an entity, and ToEntity builds an entity from a model, each through one MapTo call with
 * explicit types.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.DTO.Models.OrderBusiness;
using Lada.Framework.Data.Domains.OrderBusiness;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// Extension methods cho Mapper giữa OrderBusiness DTO và Entity
    /// Sử dụng: entity.ToItem() hoặc model.ToEntity()
    /// </summary>
    public static class OrderBusinessMappingExtensions
    {
        /// <summary>
        /// The item type has the TypeName label that the order business profile derives from Type.
        /// </summary>
        public static OrderFailReasonItem ToItem(this OrderFailReason entity)
        {
            return entity.MapTo<OrderFailReason, OrderFailReasonItem>();
        }

        public static OrderFailReason ToEntity(this OrderFailReasonModel model)
        {
            return model.MapTo<OrderFailReasonModel, OrderFailReason>();
        }

        public static OrderFailReasonModel ToModel(this OrderFailReason entity)
        {
            return entity.MapTo<OrderFailReason, OrderFailReasonModel>();
        }
    }
}

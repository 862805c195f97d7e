/*
 * Extension wrappers that convert order parts between database entities, edit models, update
 * models and list items. OrderAddress, OrderPackage, OrderTrack, OrderTimeTrack, OrderFin and
 * OrderOps forward to the static helpers in Profiles.OrdersMappingExtensions. Order itself and
 * Price convert through direct MapTo calls naming both types. List overloads share a method name
 * with the single-item form and are chosen by the argument's static type, so a List of addresses
 * goes to the list helper in one call. No method keeps state.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Orders
        #region OrderAddress
        public static Lada.Framework.Data.Domains.Orders.OrderAddress ToEntity(this Models.Orders.OrderAddressModel entity)
        {
            return Profiles.OrdersMappingExtensions.ToEntity(entity);
        }

        public static Models.Orders.OrderAddressModel ToModel(this Lada.Framework.Data.Domains.Orders.OrderAddress entity)
        {
            return Profiles.OrdersMappingExtensions.ToModel(entity);
        }

        /// <summary>
        /// Produces the Models.Orders.Shared update shape, a different type from the
        /// OrderAddressModel that ToModel returns.
        /// </summary>
        public static Models.Orders.Shared.UpdateOrderAddressModel ToUpdateModel(this Lada.Framework.Data.Domains.Orders.OrderAddress entity)
        {
            return Profiles.OrdersMappingExtensions.ToUpdateModel(entity);
        }

        public static Items.Orders.OrderAddressItem ToItem(this Lada.Framework.Data.Domains.Orders.OrderAddress entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }
        /// <summary>
        /// Picked over the single-address ToItem when the receiver is a List&lt;OrderAddress&gt;.
        /// The whole list goes to the helper in one call, so how elements and a null list are
        /// handled is up to the helper.
        /// </summary>
        public static List<Items.Orders.OrderAddressItem> ToItem(this List<Lada.Framework.Data.Domains.Orders.OrderAddress> entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }
        #endregion

        #region OrderPackage
        /// <summary>
        /// ToEntity overloads across this file are told apart only by the model type passed; an
        /// OrderPackageModel, for example, reaches this one.
        /// </summary>
        public static Lada.Framework.Data.Domains.Orders.OrderPackage ToEntity(this Models.Orders.OrderPackageModel entity)
        {
            return Profiles.OrdersMappingExtensions.ToEntity(entity);
        }

        public static Models.Orders.OrderPackageModel ToModel(this Lada.Framework.Data.Domains.Orders.OrderPackage entity)
        {
            return Profiles.OrdersMappingExtensions.ToModel(entity);
        }

        public static Items.Orders.OrderPackageItem ToItem(this Lada.Framework.Data.Domains.Orders.OrderPackage entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }

        /// <summary>
        /// OrderPackage has two read shapes, OrderPackageItem and OrderPackageResponseItem, each
        /// with a single-entity and a list overload, so pick by the shape the caller must return.
        /// </summary>
        public static Items.Orders.OrderPackageResponseItem ToResponseItem(this Lada.Framework.Data.Domains.Orders.OrderPackage entity)
        {
            return Profiles.OrdersMappingExtensions.ToResponseItem(entity);
        }

        public static List<Items.Orders.OrderPackageItem> ToItem(this List<Lada.Framework.Data.Domains.Orders.OrderPackage> entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }

        public static List<Items.Orders.OrderPackageResponseItem> ToResponseItem(this List<Lada.Framework.Data.Domains.Orders.OrderPackage> entity)
        {
            return Profiles.OrdersMappingExtensions.ToResponseItem(entity);
        }
        #endregion

        #region OrderTrack

        public static Lada.Framework.Data.Domains.Orders.OrderTrack ToEntity(this Models.Orders.OrderTrackModel entity)
        {
            return Profiles.OrdersMappingExtensions.ToEntity(entity);
        }

        /// <summary>
        /// OrderTrack has no ToModel here: entries come in as OrderTrackModel and go out only as
        /// items.
        /// </summary>
        public static Items.Orders.OrderTrackItem ToItem(this Lada.Framework.Data.Domains.Orders.OrderTrack entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }

        public static List<Items.Orders.OrderTrackItem> ToItem(this List<Lada.Framework.Data.Domains.Orders.OrderTrack> entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }

        #endregion

        #region OrderTimeTrack

        /// <summary>
        /// OrderTimeTrack only converts from model to entity; this class has no read-side wrapper
        /// for it.
        /// </summary>
        public static Lada.Framework.Data.Domains.Orders.OrderTimeTrack ToEntity(this Models.Orders.OrderTimeTrackModel entity)
        {
            return Profiles.OrdersMappingExtensions.ToEntity(entity);
        }

        #endregion

        #region OrderFin

        public static Lada.Framework.Data.Domains.Orders.OrderFin ToEntity(this Models.Orders.OrderFinModel entity)
        {
            return Profiles.OrdersMappingExtensions.ToEntity(entity);
        }

        public static Items.Orders.OrderFinItem ToItem(this Lada.Framework.Data.Domains.Orders.OrderFin entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }

        public static Models.Orders.Shared.UpdateOrderFinModel ToUpdateModel(this Lada.Framework.Data.Domains.Orders.OrderFin entity)
        {
            return Profiles.OrdersMappingExtensions.ToUpdateModel(entity);
        }

        #endregion

        #region OrderOps

        public static Lada.Framework.Data.Domains.Orders.OrderOps ToEntity(this Models.Orders.OrderOpsModel entity)
        {
            return Profiles.OrdersMappingExtensions.ToEntity(entity);
        }

        public static Items.Orders.OrderOpsItem ToItem(this Lada.Framework.Data.Domains.Orders.OrderOps entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }

        /// <summary>
        /// OrderOps and Order both produce OpsOrderItem, this one through the Orders profile helper
        /// and ToOpsItem below through a direct MapTo. A change to OpsOrderItem therefore needs
        /// checking on both paths.
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations.OpsOrderItem ToOpsOrderItem(this Lada.Framework.Data.Domains.Orders.OrderOps entity)
        {
            return Profiles.OrdersMappingExtensions.ToOpsOrderItem(entity);
        }

        /// <summary>
        /// Also built from OrderOps rather than Order, returning the DriverApp history item.
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp.DriverOrderHistoryItem ToDriverOrderHistoryItem(this Lada.Framework.Data.Domains.Orders.OrderOps entity)
        {
            return Profiles.OrdersMappingExtensions.ToDriverOrderHistoryItem(entity);
        }

        #endregion

        #region Order

        public static Models.Orders.OrderModel ToModel(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            // Order mappings go straight through AutoMapper. Nested parts come across only as far
            // as the configured Order maps and the loaded navigation properties allow.
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Models.Orders.OrderModel>();
        }
        /// <summary>
        /// Reverse of ToModel: builds a new Order entity from the model through the model-to-entity
        /// map.
        /// </summary>
        public static Lada.Framework.Data.Domains.Orders.Order ToEntity(this Models.Orders.OrderModel entity)
        {
            return entity.MapTo<Models.Orders.OrderModel, Lada.Framework.Data.Domains.Orders.Order>();
        }

        public static Items.Orders.OrderItem ToItem(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Items.Orders.OrderItem>();
        }

        /// <summary>
        /// Second route to OpsOrderItem, starting from the Order rather than its OrderOps record;
        /// see ToOpsOrderItem above.
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations.OpsOrderItem ToOpsItem(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations.OpsOrderItem>();
        }

        /// <summary>
        /// Returns the detail model from Models.Orders.Detail, a separate shape from the OrderModel
        /// that ToModel returns.
        /// </summary>
        public static Models.Orders.Detail.OrderDetailModel ToDetailModel(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Models.Orders.Detail.OrderDetailModel>();
        }

        #endregion

        #region PriceDetail
        /// <summary>
        /// Sits in the Orders file but maps a Finance.Quotations.Price entity to a Models.Finances
        /// price detail model.
        /// </summary>
        public static Models.Finances.PriceDetailModel ToPriceDetailModel(this Lada.Framework.Data.Domains.Finance.Quotations.Price entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Quotations.Price, Models.Finances.PriceDetailModel>();
        }
        #endregion
        #endregion
    }
}

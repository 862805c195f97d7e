using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Trucks

        #region Truck

        /// <summary>
        /// Convert TruckModel to entity
        /// </summary>
        /// <param name="entity">TruckModel</param>
        /// <returns>Truck entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.Truck ToEntity(this Models.Trucks.TruckModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckModel, Lada.Framework.Data.Domains.Trucks.Truck>();
        }

        /// <summary>
        /// Convert entity to TruckModel
        /// </summary>
        /// <param name="entity">Truck entity</param>
        /// <returns>TruckModel</returns>
        public static TruckModel ToModel(this Lada.Framework.Data.Domains.Trucks.Truck entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.Truck, TruckModel>();
        }

        /// <summary>
        /// Convert entity to TruckItem for list view
        /// </summary>
        /// <param name="entity">Truck entity</param>
        /// <returns>TruckItem</returns>
        public static Items.Trucks.TruckItem ToItem(this Lada.Framework.Data.Domains.Trucks.Truck entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.Truck, Items.Trucks.TruckItem>();
        }

        /// <summary>
        /// Convert list of Truck entities to TruckItem list
        /// </summary>
        /// <param name="entity">List of Truck entities</param>
        /// <returns>List of TruckItem</returns>
        public static List<Items.Trucks.TruckItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.Truck> entity)
        {
            // List overloads map the whole list in one call and keep the element order.
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.Truck>, List<Items.Trucks.TruckItem>>();
        }

        #endregion

        #region TruckActivity

        /// <summary>
        /// Convert TruckActivityModel to entity
        /// </summary>
        /// <param name="entity">TruckActivityModel</param>
        /// <returns>TruckActivity entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckActivity ToEntity(this Models.Trucks.TruckActivityModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckActivityModel, Lada.Framework.Data.Domains.Trucks.TruckActivity>();
        }

        /// <summary>
        /// Convert entity to TruckActivityItem
        /// </summary>
        /// <param name="entity">TruckActivity entity</param>
        /// <returns>TruckActivityItem</returns>
        public static Items.Trucks.TruckActivityItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckActivity entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckActivity, Items.Trucks.TruckActivityItem>();
        }

        /// <summary>
        /// Convert list of TruckActivity entities to TruckActivityItem list
        /// </summary>
        /// <param name="entity">List of TruckActivity entities</param>
        /// <returns>List of TruckActivityItem</returns>
        public static List<Items.Trucks.TruckActivityItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckActivity> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckActivity>, List<Items.Trucks.TruckActivityItem>>();
        }

        #endregion

        #region TruckAsset

        /// <summary>
        /// Convert TruckAsset entity to TruckAssetItem
        /// </summary>
        /// <param name="entity">TruckAsset entity</param>
        /// <returns>TruckAssetItem</returns>
        public static Items.Trucks.TruckAssetItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckAsset entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckAsset, Items.Trucks.TruckAssetItem>();
        }

        /// <summary>
        /// Convert list of TruckAsset entities to TruckAssetItem list
        /// </summary>
        /// <param name="entity">List of TruckAsset entities</param>
        /// <returns>List of TruckAssetItem</returns>
        public static List<Items.Trucks.TruckAssetItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckAsset> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckAsset>, List<Items.Trucks.TruckAssetItem>>();
        }

        public static Lada.Framework.Data.Domains.Trucks.TruckAsset ToEntity(this Models.Trucks.TruckAssetModel model)
        {
            return model.MapTo<Models.Trucks.TruckAssetModel, Lada.Framework.Data.Domains.Trucks.TruckAsset>();
        }

        #endregion

        #region TruckSpecAttribute

        /// <summary>
        /// Convert TruckSpecAttributeModel to entity
        /// </summary>
        /// <param name="entity">TruckSpecAttributeModel</param>
        /// <returns>TruckSpecAttribute entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckSpecAttribute ToEntity(this Models.Trucks.TruckSpecAttributeModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckSpecAttributeModel, Lada.Framework.Data.Domains.Trucks.TruckSpecAttribute>();
        }

        /// <summary>
        /// Convert entity to TruckSpecAttributeItem
        /// </summary>
        /// <param name="entity">TruckSpecAttribute entity</param>
        /// <returns>TruckSpecAttributeItem</returns>
        public static Items.Trucks.TruckSpecAttributeItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckSpecAttribute entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckSpecAttribute, Items.Trucks.TruckSpecAttributeItem>();
        }

        /// <summary>
        /// Convert list of TruckSpecAttribute entities to TruckSpecAttributeItem list
        /// </summary>
        /// <param name="entity">List of TruckSpecAttribute entities</param>
        /// <returns>List of TruckSpecAttributeItem</returns>
        public static List<Items.Trucks.TruckSpecAttributeItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckSpecAttribute> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckSpecAttribute>, List<Items.Trucks.TruckSpecAttributeItem>>();
        }

        #endregion

        #region Garage

        /// <summary>
        /// Convert GarageModel to entity
        /// </summary>
        /// <param name="entity">GarageModel</param>
        /// <returns>Garage entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.Garage ToEntity(this Models.Trucks.GarageModel entity)
        {
            return entity.MapTo<Models.Trucks.GarageModel, Lada.Framework.Data.Domains.Trucks.Garage>();
        }

        /// <summary>
        /// Convert entity to GarageItem
        /// </summary>
        /// <param name="entity">Garage entity</param>
        /// <returns>GarageItem</returns>
        public static Items.Trucks.GarageItem ToItem(this Lada.Framework.Data.Domains.Trucks.Garage entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.Garage, Items.Trucks.GarageItem>();
        }

        /// <summary>
        /// Convert list of Garage entities to GarageItem list
        /// </summary>
        /// <param name="entity">List of Garage entities</param>
        /// <returns>List of GarageItem</returns>
        public static List<Items.Trucks.GarageItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.Garage> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.Garage>, List<Items.Trucks.GarageItem>>();
        }

        #endregion

        #region TruckComponentType

        /// <summary>
        /// Convert TruckComponentTypeModel to entity
        /// </summary>
        /// <param name="entity">TruckComponentTypeModel</param>
        /// <returns>TruckComponentType entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckComponentType ToEntity(this Models.Trucks.TruckComponentTypeModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckComponentTypeModel, Lada.Framework.Data.Domains.Trucks.TruckComponentType>();
        }

        /// <summary>
        /// Convert entity to TruckComponentTypeItem
        /// </summary>
        /// <param name="entity">TruckComponentType entity</param>
        /// <returns>TruckComponentTypeItem</returns>
        public static Items.Trucks.TruckComponentTypeItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckComponentType entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckComponentType, Items.Trucks.TruckComponentTypeItem>();
        }

        /// <summary>
        /// Convert list of TruckComponentType entities to TruckComponentTypeItem list
        /// </summary>
        /// <param name="entity">List of TruckComponentType entities</param>
        /// <returns>List of TruckComponentTypeItem</returns>
        public static List<Items.Trucks.TruckComponentTypeItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckComponentType> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckComponentType>, List<Items.Trucks.TruckComponentTypeItem>>();
        }

        #endregion

        #region TruckMaintAttribute

        /// <summary>
        /// Convert TruckMaintAttributeModel to entity
        /// </summary>
        /// <param name="entity">TruckMaintAttributeModel</param>
        /// <returns>TruckMaintAttribute entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckMaintAttribute ToEntity(this Models.Trucks.TruckMaintAttributeModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckMaintAttributeModel, Lada.Framework.Data.Domains.Trucks.TruckMaintAttribute>();
        }

        /// <summary>
        /// Convert entity to TruckMaintAttributeItem
        /// </summary>
        /// <param name="entity">TruckMaintAttribute entity</param>
        /// <returns>TruckMaintAttributeItem</returns>
        public static Items.Trucks.TruckMaintAttributeItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckMaintAttribute entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckMaintAttribute, Items.Trucks.TruckMaintAttributeItem>();
        }

        /// <summary>
        /// Convert list of TruckMaintAttribute entities to TruckMaintAttributeItem list
        /// </summary>
        /// <param name="entity">List of TruckMaintAttribute entities</param>
        /// <returns>List of TruckMaintAttributeItem</returns>
        public static List<Items.Trucks.TruckMaintAttributeItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckMaintAttribute> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckMaintAttribute>, List<Items.Trucks.TruckMaintAttributeItem>>();
        }

        #endregion

        #region TruckMaintLink

        /// <summary>
        /// Convert TruckMaintLinkModel to entity
        /// </summary>
        /// <param name="entity">TruckMaintLinkModel</param>
        /// <returns>TruckMaintLink entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckMaintLink ToEntity(this Models.Trucks.TruckMaintLinkModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckMaintLinkModel, Lada.Framework.Data.Domains.Trucks.TruckMaintLink>();
        }

        /// <summary>
        /// Convert entity to TruckMaintLinkItem
        /// </summary>
        /// <param name="entity">TruckMaintLink entity</param>
        /// <returns>TruckMaintLinkItem</returns>
        public static Items.Trucks.TruckMaintLinkItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckMaintLink entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckMaintLink, Items.Trucks.TruckMaintLinkItem>();
        }

        /// <summary>
        /// Convert list of TruckMaintLink entities to TruckMaintLinkItem list
        /// </summary>
        /// <param name="entity">List of TruckMaintLink entities</param>
        /// <returns>List of TruckMaintLinkItem</returns>
        public static List<Items.Trucks.TruckMaintLinkItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckMaintLink> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckMaintLink>, List<Items.Trucks.TruckMaintLinkItem>>();
        }

        #endregion

        #region TruckMaintenance

        /// <summary>
        /// Convert TruckMaintenanceModel to entity
        /// </summary>
        /// <param name="entity">TruckMaintenanceModel</param>
        /// <returns>TruckMaintenance entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckMaintenance ToEntity(this Models.Trucks.TruckMaintenanceModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckMaintenanceModel, Lada.Framework.Data.Domains.Trucks.TruckMaintenance>();
        }

        /// <summary>
        /// Convert entity to TruckMaintenanceItem
        /// </summary>
        /// <param name="entity">TruckMaintenance entity</param>
        /// <returns>TruckMaintenanceItem</returns>
        public static Items.Trucks.TruckMaintenanceItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckMaintenance entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckMaintenance, Items.Trucks.TruckMaintenanceItem>();
        }

        /// <summary>
        /// Convert list of TruckMaintenance entities to TruckMaintenanceItem list
        /// </summary>
        /// <param name="entity">List of TruckMaintenance entities</param>
        /// <returns>List of TruckMaintenanceItem</returns>
        public static List<Items.Trucks.TruckMaintenanceItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckMaintenance> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckMaintenance>, List<Items.Trucks.TruckMaintenanceItem>>();
        }

        #endregion

        #region TruckSpecification

        /// <summary>
        /// Convert TruckSpecificationModel to entity
        /// </summary>
        /// <param name="entity">TruckSpecificationModel</param>
        /// <returns>TruckSpecification entity</returns>
        public static Lada.Framework.Data.Domains.Trucks.TruckSpecification ToEntity(this Models.Trucks.TruckSpecificationModel entity)
        {
            return entity.MapTo<Models.Trucks.TruckSpecificationModel, Lada.Framework.Data.Domains.Trucks.TruckSpecification>();
        }

        /// <summary>
        /// Convert entity to TruckSpecificationItem
        /// </summary>
        /// <param name="entity">TruckSpecification entity</param>
        /// <returns>TruckSpecificationItem</returns>
        public static Items.Trucks.TruckSpecificationItem ToItem(this Lada.Framework.Data.Domains.Trucks.TruckSpecification entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Trucks.TruckSpecification, Items.Trucks.TruckSpecificationItem>();
        }

        /// <summary>
        /// Convert list of TruckSpecification entities to TruckSpecificationItem list
        /// </summary>
        /// <param name="entity">List of TruckSpecification entities</param>
        /// <returns>List of TruckSpecificationItem</returns>
        public static List<Items.Trucks.TruckSpecificationItem> ToItem(this List<Lada.Framework.Data.Domains.Trucks.TruckSpecification> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Trucks.TruckSpecification>, List<Items.Trucks.TruckSpecificationItem>>();
        }

        #endregion

        #endregion
    }
}

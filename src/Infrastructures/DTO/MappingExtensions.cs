using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Entity = Lada.Framework.Data.Domains.Training;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    /// <summary>
    /// Model Extensions for maping models
    /// </summary>
    public static partial class MappingExtensions
    {
        #region Categories
        #region Location
        public static Models.Categories.LocationModel ToModel(this Lada.Framework.Data.Domains.Categories.Location entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.LocationItem ToItem(this Lada.Framework.Data.Domains.Categories.Location entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }

        public static Items.Categories.SugLocationItem ToSugItem(this Lada.Framework.Data.Domains.Categories.Location entity)
        {
            return Profiles.CategoriesMappingExtensions.ToSugItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.Location ToEntity(this Models.Categories.LocationModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }
        #endregion

        #region Menu
        public static Models.Categories.MenuModel ToModel(this Lada.Framework.Data.Domains.Categories.Menu entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.MenuItem ToItem(this Lada.Framework.Data.Domains.Categories.Menu entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }
        public static Items.Categories.MenuTreeItem ToTreeItem(this Lada.Framework.Data.Domains.Categories.Menu entity)
        {
            return Profiles.CategoriesMappingExtensions.ToTreeItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.Menu ToEntity(this Models.Categories.MenuModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }
        #endregion

        #region Route
        public static Models.Finances.RouteModel ToModel(this Lada.Framework.Data.Domains.Finance.Quotations.Route entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Finances.RouteItem ToItem(this Lada.Framework.Data.Domains.Finance.Quotations.Route entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Finance.Quotations.Route ToEntity(this Models.Finances.RouteModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }
        #endregion


        #region EndPoints

        public static Models.Categories.EndPointsModel ToModel(this Lada.Framework.Data.Domains.Categories.EndPoints entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.EndPointsItem ToItem(this Lada.Framework.Data.Domains.Categories.EndPoints entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.EndPoints ToEntity(this Models.Categories.EndPointsModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }


        #endregion
        #endregion
        #region Finances
        #region Expense
        public static Items.Finances.ExpenseItem ToItem(this Lada.Framework.Data.Domains.Finance.Expense entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        public static Models.Finances.ExpenseModel ToModel(this Lada.Framework.Data.Domains.Finance.Expense entity)
        {
            return Profiles.FinanceMappingExtensions.ToModel(entity);
        }
        #endregion


        #region BankAccount

        public static Items.Finances.BankAccountItem ToItem(this Lada.Framework.Data.Domains.Finance.BankAccount entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        #endregion

        #region BankTransaction

        public static Items.Finances.BankTransactionItem ToItem(this Lada.Framework.Data.Domains.Finance.BankTransaction entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        #endregion

        #region BankStatementImport

        public static Items.Finances.BankStatementImportItem ToItem(this Lada.Framework.Data.Domains.Finance.BankStatementImport entity)
        {
            return Profiles.FinanceMappingExtensions.ToItem(entity);
        }

        #endregion

        #region VatInvoice

        public static Items.Finance.VatInvoiceItem ToItem(this Lada.Framework.Data.Domains.Finance.VatInvoice entity)
        {
            // VatInvoice has no dedicated profile helper here and maps directly through
            // AutoMapper.
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.VatInvoice, Items.Finance.VatInvoiceItem>();
        }

        public static Lada.Framework.Data.Domains.Finance.VatInvoice ToEntity(this Models.Finance.VatInvoiceModel model)
        {
            return model.MapTo<Models.Finance.VatInvoiceModel, Lada.Framework.Data.Domains.Finance.VatInvoice>();
        }

        #endregion
        #endregion
        #region CRM
        #region Agency
        public static Models.Categories.AgencyModel ToModel(this Lada.Framework.Data.Domains.Categories.Agency entity)
        {
            return Profiles.CrmMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.AgencyItem ToItem(this Lada.Framework.Data.Domains.Categories.Agency entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.Agency ToEntity(this Models.Categories.AgencyModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }

        public static List<Items.Categories.AgencyItem> ToItem(this List<Lada.Framework.Data.Domains.Categories.Agency> entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }
        #endregion
        #region Customer
        public static Models.Crm.CustomerModel ToModel(this Lada.Framework.Data.Domains.Crm.Customer entity)
        {
            return Profiles.CrmMappingExtensions.ToModel(entity);
        }

        public static Items.Crm.CustomerItem ToItem(this Lada.Framework.Data.Domains.Crm.Customer entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }

        public static Items.Crm.CustomerSugItem ToSugItem(this Lada.Framework.Data.Domains.Crm.Customer entity)
        {
            return Profiles.CrmMappingExtensions.ToSugItem(entity);
        }

        public static Lada.Framework.Data.Domains.Crm.Customer ToEntity(this Models.Crm.CustomerModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }
        #endregion
        #region CustomerAddress
        public static Models.Crm.CustomerAddressModel ToModel(this Lada.Framework.Data.Domains.Crm.CustomerAddress entity)
        {
            return Profiles.CrmMappingExtensions.ToModel(entity);
        }

        public static Items.Crm.CustomerAddressItem ToItem(this Lada.Framework.Data.Domains.Crm.CustomerAddress entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }
        public static Lada.Framework.Data.Domains.Crm.CustomerAddress ToEntity(this Models.Crm.CustomerAddressModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }
        #endregion
        #region Lead
        public static Lada.Framework.Data.Domains.Crm.Lead ToEntity(this Models.Crm.LeadModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }
        public static Items.Crm.LeadItem ToItem(this Lada.Framework.Data.Domains.Crm.Lead model)
        {
            return Profiles.CrmMappingExtensions.ToItem(model);
        }

        public static Models.Crm.LeadStatusModel ToStatusModel(this Lada.Framework.Data.Domains.Crm.Lead model)
        {
            return Profiles.CrmMappingExtensions.ToStatusModel(model);
        }
        #endregion
        #endregion CRM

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

        public static Models.Orders.Shared.UpdateOrderAddressModel ToUpdateModel(this Lada.Framework.Data.Domains.Orders.OrderAddress entity)
        {
            return Profiles.OrdersMappingExtensions.ToUpdateModel(entity);
        }

        public static Items.Orders.OrderAddressItem ToItem(this Lada.Framework.Data.Domains.Orders.OrderAddress entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }
        public static List<Items.Orders.OrderAddressItem> ToItem(this List<Lada.Framework.Data.Domains.Orders.OrderAddress> entity)
        {
            return Profiles.OrdersMappingExtensions.ToItem(entity);
        }
        #endregion

        #region OrderPackage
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

        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations.OpsOrderItem ToOpsOrderItem(this Lada.Framework.Data.Domains.Orders.OrderOps entity)
        {
            return Profiles.OrdersMappingExtensions.ToOpsOrderItem(entity);
        }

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
        public static Lada.Framework.Data.Domains.Orders.Order ToEntity(this Models.Orders.OrderModel entity)
        {
            return entity.MapTo<Models.Orders.OrderModel, Lada.Framework.Data.Domains.Orders.Order>();
        }

        public static Items.Orders.OrderItem ToItem(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Items.Orders.OrderItem>();
        }

        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations.OpsOrderItem ToOpsItem(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations.OpsOrderItem>();
        }

        public static Models.Orders.Detail.OrderDetailModel ToDetailModel(this Lada.Framework.Data.Domains.Orders.Order entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Orders.Order, Models.Orders.Detail.OrderDetailModel>();
        }

        #endregion

        #region PriceDetail
        public static Models.Finances.PriceDetailModel ToPriceDetailModel(this Lada.Framework.Data.Domains.Finance.Quotations.Price entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Quotations.Price, Models.Finances.PriceDetailModel>();
        }
        #endregion
        #endregion

        #region Wallet

        /// <summary>
        /// Map Wallet entity to WalletItem (for list/grid)
        /// </summary>
        /// <param name="entity">Wallet entity</param>
        /// <returns>WalletItem</returns>
        public static Items.Finances.WalletItem ToItem(this Lada.Framework.Data.Domains.Finance.Wallets.Wallet entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Wallet, Items.Finances.WalletItem>();
        }

        /// <summary>
        /// Map Wallet entity to WalletDetailModel (for detail view with computed properties)
        /// </summary>
        /// <param name="entity">Wallet entity</param>
        /// <returns>WalletDetailModel</returns>
        public static Models.Finances.WalletDetailModel ToModel(this Lada.Framework.Data.Domains.Finance.Wallets.Wallet entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Wallet, Models.Finances.WalletDetailModel>();
        }

        #endregion

        #region Transaction

        /// <summary>
        /// Map Transaction entity to TransactionItem (for list/grid)
        /// </summary>
        /// <param name="entity">Transaction entity</param>
        /// <returns>TransactionItem</returns>
        public static Items.Finances.TransactionItem ToItem(this Lada.Framework.Data.Domains.Finance.Wallets.Transaction entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Finance.Wallets.Transaction, Items.Finances.TransactionItem>();
        }

        #endregion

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

        #region Cms

        #region Category

        public static CategoryModel ToModel(this Lada.Framework.Data.Domains.Cms.Category entity)
        {
            return Profiles.CmsMappingExtensions.ToModel(entity);
        }

        public static Items.Cms.CategoryItem ToItem(this Lada.Framework.Data.Domains.Cms.Category entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }
        public static Items.Cms.CategoryTreeItem ToTreeItem(this Lada.Framework.Data.Domains.Cms.Category entity)
        {
            return Profiles.CmsMappingExtensions.ToTreeItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Category ToEntity(this CategoryModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static PostCategoryModel ToPostCategoryModel(this Lada.Framework.Data.Domains.Cms.Category model)
        {
            return Profiles.CmsMappingExtensions.ToPostCategoryModel(model);
        }
        #endregion

        #region Tag

        public static Items.Cms.TagItem ToItem(this Lada.Framework.Data.Domains.Cms.Tag entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static PostTagModel ToPostTagModel(this Lada.Framework.Data.Domains.Cms.Tag model)
        {
            return Profiles.CmsMappingExtensions.ToPostTagModel(model);
        }

        public static ProductTagModel ToProductTagModel(this Lada.Framework.Data.Domains.Cms.Tag entity)
        {
            return Profiles.CmsMappingExtensions.ToProductTagModel(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Tag ToEntity(this Models.Cms.PostTagModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static Lada.Framework.Data.Domains.Cms.Tag ToEntity(this Models.Cms.ProductTagModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }
        #endregion

        #region URLRecord

        public static UrlRecordModel ToModel(this Lada.Framework.Data.Domains.Cms.UrlRecord entity)
        {
            return Profiles.CmsMappingExtensions.ToModel(entity);
        }

        public static Items.Cms.UrlRecordItem ToItem(this Lada.Framework.Data.Domains.Cms.UrlRecord entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.UrlRecord ToEntity(this UrlRecordModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }
        #endregion

        #region Post

        public static Items.Cms.PostItem ToItem(this Lada.Framework.Data.Domains.Cms.Post entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Post ToEntity(this Models.Cms.PostModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static PostModel ToModel(this Lada.Framework.Data.Domains.Cms.Post model)
        {
            return Profiles.CmsMappingExtensions.ToModel(model);
        }

        #endregion

        #region Post

        /// <summary>
        /// Copies one Post onto another existing Post through the same-type map, so dest is changed
        /// in place. Which members are copied depends on the Post-to-Post map in the profile.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Post ToPost(this Lada.Framework.Data.Domains.Cms.Post source, Lada.Framework.Data.Domains.Cms.Post dest)
        {
            return source.MapTo<Lada.Framework.Data.Domains.Cms.Post, Lada.Framework.Data.Domains.Cms.Post>(dest);
        }

        #endregion

        #region Product

        public static Items.Cms.ProductItem ToItem(this Lada.Framework.Data.Domains.Cms.Product entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Product ToEntity(this Models.Cms.ProductModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static ProductModel ToModel(this Lada.Framework.Data.Domains.Cms.Product model)
        {
            return Profiles.CmsMappingExtensions.ToModel(model);
        }

        #endregion

        #region Product

        /// <summary>
        /// In-place Product-to-Product copy onto dest, with the same rule as the Post copy.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Product ToProduct(this Lada.Framework.Data.Domains.Cms.Product source, Lada.Framework.Data.Domains.Cms.Product dest)
        {
            return source.MapTo<Lada.Framework.Data.Domains.Cms.Product, Lada.Framework.Data.Domains.Cms.Product>(dest);
        }

        #endregion

        #region Topic

        public static Items.Cms.TopicItem ToItem(this Lada.Framework.Data.Domains.Cms.Topic entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Topic ToEntity(this Models.Cms.TopicModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static TopicModel ToModel(this Lada.Framework.Data.Domains.Cms.Topic model)
        {
            return Profiles.CmsMappingExtensions.ToModel(model);
        }

        #endregion

        #region Topic

        /// <summary>
        /// In-place Topic-to-Topic copy onto dest, with the same rule as the Post copy.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Topic ToTopic(this Lada.Framework.Data.Domains.Cms.Topic source, Lada.Framework.Data.Domains.Cms.Topic dest)
        {
            return source.MapTo<Lada.Framework.Data.Domains.Cms.Topic, Lada.Framework.Data.Domains.Cms.Topic>(dest);
        }

        #endregion
        #endregion

        #region DriverApp

        #region DriverFinOrder

        /// <summary>
        /// Convert Order entity to DriverFinOrderModel for driver cash deposit features
        /// </summary>
        public static Models.DriverApp.DriverFinOrderModel ToDriverFinOrderModel(this Lada.Framework.Data.Domains.Orders.Order entity, int userId)
        {
            // Driver cash-deposit model. Each amount is counted only when userId is the current
            // cashier for that fee, and is otherwise 0. A null OrderFin makes all three amounts 0.
            // A null CreatedTime becomes DateTime.MinValue. `.DateTime` keeps the clock time but
            // drops the offset.
            var model = new Models.DriverApp.DriverFinOrderModel
            {
                OrderId = entity.Id,
                OrderCode = entity.Code,
                // Calculate deposit amounts based on userId
                SourceFee = entity.OrderFin?.SourceFeeCashierId == userId ? entity.OrderFin.SourceFee : 0,
                DestFee = entity.OrderFin?.DestFeeCashierId == userId ? entity.OrderFin.DestFee : 0,
                CollectAmount = entity.OrderFin?.CodCashierId == userId ? entity.OrderFin.CollectAmount : 0,
                CreatedDate = entity.CreatedTime?.DateTime ?? DateTime.MinValue,
                Note = entity.Note ?? string.Empty,
            };

            // OrderId and OrderCode are copied as they are. Unlike the item mapping, a null Code
            // is not replaced with an empty string here.
            return model;
        }

        /// <summary>
        /// Builds the driver-app row for one order as seen by one cashier. Every fee, role, time
        /// and status field is computed relative to userId, so the same order gives different rows
        /// for different users. When OrderFin is null, each `OrderFin?.X == userId` comparison is
        /// false, so all amounts are 0 and the role, status and contact strings are empty.
        /// </summary>
        public static Items.DriverApp.DriverFinOrderItem ToDriverFinOrderItem(this Lada.Framework.Data.Domains.Orders.Order entity, int userId)
        {
            // Get Source and Destination addresses
            var sourceAddress = entity.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Source);
            // FirstOrDefault takes the first address of each type. With a null Addresses
            // collection both stay null, and every address-derived field below falls back to an
            // empty string or 0.
            var destAddress = entity.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Destination);

            // Hiển thị nhiều cashier role khi cùng user xử lý
            var cashierRoles = new List<string>();
            // These checks are independent rather than else-if, so one user holding several roles
            // gets them all. For example, a user holding the source-fee and COD roles gives
            // "SourceFee, COD" in CashierType.
            if (entity.OrderFin?.SourceFeeCashierId == userId) cashierRoles.Add("SourceFee");
            if (entity.OrderFin?.DestFeeCashierId == userId) cashierRoles.Add("DestFee");
            if (entity.OrderFin?.CodCashierId == userId) cashierRoles.Add("COD");

            // Determine if this user was the original cashier
            var isOriginalCashier = entity.OrderFin?.OriginalSourceFeeCashierId == userId ||
                                    entity.OrderFin?.OriginalDestFeeCashierId == userId ||
                                    entity.OrderFin?.OriginalCodCashierId == userId;


            // Collected time when current user has collected
            // If user was original cashier, check stage (with OriginalStage fallback for returned orders)
            DateTimeOffset? collectedTime = null;
            // The collected time is the earliest collection among the fees this user was
            // originally cashier for. It uses the Original* ids, so it survives a later hand-over
            // of the role to another cashier. Example: source fee collected at 10:00 and COD at
            // 09:30 gives 09:30.
            if (entity.OrderFin?.OriginalSourceFeeCashierId == userId &&
                entity.OrderFin.SourceFeeCollectedTime != null)
            {
                collectedTime = entity.OrderFin.SourceFeeCollectedTime;
            }
            // Replaces the current value only when it is earlier, or when no earlier fee applied.
            // The branch order therefore does not affect the result.
            if (entity.OrderFin?.OriginalDestFeeCashierId == userId &&
                entity.OrderFin.DestFeeCollectedTime != null &&
                (collectedTime == null || entity.OrderFin.DestFeeCollectedTime < collectedTime))
            {
                collectedTime = entity.OrderFin.DestFeeCollectedTime;
            }
            // Same earliest-wins rule for COD. If none of the three applies, collectedTime stays
            // null.
            if (entity.OrderFin?.OriginalCodCashierId == userId &&
                entity.OrderFin.CodCollectedTime != null &&
                (collectedTime == null || entity.OrderFin.CodCollectedTime < collectedTime))
            {
                collectedTime = entity.OrderFin.CodCollectedTime;
            }

            // Contact info - based on who is the active cashier
            // For returned orders, the original cashier still needs info about the current cashier handling the return
            var contactName = string.Empty;
            var contactPhone = string.Empty;
            var contactAddress = string.Empty;
            var addressType = string.Empty;
            // The branches are else-if, so the first matching role decides the contact. A user who
            // is both source-fee and dest-fee cashier sees the destination contact, not the
            // source. Each branch matches either the current or the original cashier id, so a user
            // who handed the role on still gets a contact.
            if (entity.OrderFin?.SourceFeeCashierId == userId || entity.OrderFin?.OriginalSourceFeeCashierId == userId)
            {
                // Source fee cashier → show destination (parcel goes to receiver)
                contactName = destAddress?.Name ?? string.Empty;
                // Address1 and Address2 are joined by a space and trimmed. A missing part
                // therefore leaves no leading or trailing space, and a missing address gives an
                // empty string.
                contactPhone = destAddress?.PhoneNumber1 ?? string.Empty;
                contactAddress = $"{destAddress?.Address1} {destAddress?.Address2}".Trim();
                // The address type is sent as the enum name string, so renaming the enum member
                // changes what the client receives.
                addressType = AddressType.Destination.ToString();
            }
            else if (entity.OrderFin?.DestFeeCashierId == userId || entity.OrderFin?.OriginalDestFeeCashierId == userId)
            {
                // Dest fee cashier → show source (parcel comes from sender)
                contactName = sourceAddress?.Name ?? string.Empty;
                // For the dest-fee role the contact is taken from the source address.
                contactPhone = sourceAddress?.PhoneNumber1 ?? string.Empty;
                contactAddress = $"{sourceAddress?.Address1} {sourceAddress?.Address2}".Trim();
                addressType = AddressType.Source.ToString();
            }
            else if (entity.OrderFin?.CodCashierId == userId || entity.OrderFin?.OriginalCodCashierId == userId)
            {
                // COD cashier → show destination (same as dest fee)
                contactName = destAddress?.Name ?? string.Empty;
                // The COD role uses the destination address, the same as the source-fee branch.
                contactPhone = destAddress?.PhoneNumber1 ?? string.Empty;
                contactAddress = $"{destAddress?.Address1} {destAddress?.Address2}".Trim();
                addressType = AddressType.Destination.ToString();
            }

            // Deposit Status - shows payment status for each fee type
            var depositStatuses = new List<string>();
            // One status label per fee, shown only to the user who was the original cashier for
            // that fee. The checks run in this order: post-office stage first, then "this user
            // still holds it", then "handed on and stage past Collected". If none match, no label
            // is added for that fee. Inside the block OrderFin is non-null, because the
            // null-conditional comparison above was true.
            if (entity.OrderFin?.OriginalSourceFeeCashierId == userId)
            {
                // The post-office stage is tested first, so it wins even while this user is still
                // the current cashier.
                if (entity.OrderFin.SourceFeeStage == OrderFinEnum.OrderFeeStage.CollectedAtPostOffice)
                    depositStatuses.Add("Cước lấy: Bưu cục giữ");
                else if (entity.OrderFin.SourceFeeCashierId == userId)
                    depositStatuses.Add("Cước lấy: Chưa nộp");
                else if (entity.OrderFin.SourceFeeCashierId != userId && entity.OrderFin.SourceFeeStage > OrderFinEnum.OrderFeeStage.Collected)
                    depositStatuses.Add("Cước lấy: Đã nộp");
            }

            // Same three-way rule for the destination fee, using DestFeeStage and
            // DestFeeCashierId.
            if (entity.OrderFin?.OriginalDestFeeCashierId == userId)
            {
                if (entity.OrderFin.DestFeeStage == OrderFinEnum.OrderFeeStage.CollectedAtPostOffice)
                    depositStatuses.Add("Cước giao: Bưu cục giữ");
                else if (entity.OrderFin.DestFeeCashierId == userId)
                    depositStatuses.Add("Cước giao: Chưa nộp");
                else if (entity.OrderFin.DestFeeCashierId != userId && entity.OrderFin.DestFeeStage > OrderFinEnum.OrderFeeStage.Collected)
                    depositStatuses.Add("Cước giao: Đã nộp");
            }

            // Same rule for COD. It uses the separate OrderCodStage enum, whose Collected and
            // CollectedAtPostOffice members are compared here in place of the fee-stage ones.
            if (entity.OrderFin?.OriginalCodCashierId == userId)
            {
                if (entity.OrderFin.CodStage == OrderFinEnum.OrderCodStage.CollectedAtPostOffice)
                    depositStatuses.Add("COD: Bưu cục giữ");
                else if (entity.OrderFin.CodCashierId == userId)
                    depositStatuses.Add("COD: Chưa nộp");
                else if (entity.OrderFin.CodCashierId != userId && entity.OrderFin.CodStage > OrderFinEnum.OrderCodStage.Collected)
                    depositStatuses.Add("COD: Đã nộp");
            }

            // Labels are joined with ", " in fixed order: source fee, dest fee, then COD. No
            // labels gives an empty string.
            var depositStatus = depositStatuses.Any() ? string.Join(", ", depositStatuses) : string.Empty;

            // Amounts are non-zero only when this user is the current cashier for that fee. An
            // original cashier who handed the role on sees 0 for it, while the deposit status
            // above still reports the fee.
            var item = new Items.DriverApp.DriverFinOrderItem
            {
                Id = entity.Id,
                OrderId = entity.Id,
                OrderCode = entity.Code ?? string.Empty,

                // Financial info
                SourceFee = entity.OrderFin?.SourceFeeCashierId == userId ? entity.OrderFin.SourceFee : 0,
                DestFee = entity.OrderFin?.DestFeeCashierId == userId ? entity.OrderFin.DestFee : 0,
                CollectAmount = entity.OrderFin?.CodCashierId == userId ? entity.OrderFin.CollectAmount : 0,

                // Status info
                Status = entity.OrderOps?.Status ?? OrderStatus.Return,
                PhysicalStatus = entity.OrderOps?.PhysicalStatus ?? OrderPhysicalStatus.Scanned,
                PayFeeType = entity.OrderFin?.PayFeeType ?? OrderFinEnum.PayFeeType.Sender,

                // Timestamps
                CreatedDate = entity.CreatedTime?.DateTime ?? DateTime.MinValue,

                // Content fields
                Note = entity.Note ?? string.Empty,
                CustomerName = entity.Customer?.FullName ?? string.Empty,
                PicUserName = entity.OrderOps?.PicUserName ?? string.Empty,
                RouteName = string.Empty,  // Route name not directly available in entity
                SourceAddress = $"{sourceAddress?.Address1} {sourceAddress?.Address2}".Trim(),
                DestAddress = $"{destAddress?.Address1} {destAddress?.Address2}".Trim(),

                // Ward IDs for filtering by user's managed wards
                SourceWardId = sourceAddress?.WardId ?? 0,
                DestWardId = destAddress?.WardId ?? 0,

                // Cashier type shows all roles this user is cashier for
                CashierType = string.Join(", ", cashierRoles),
                IsOriginalCashier = isOriginalCashier,

                // Time when user collected the payment
                CollectedTime = collectedTime,

                // Contact info
                ContactName = contactName,
                ContactPhone = contactPhone,
                ContactAddress = contactAddress,
                AddressType = addressType,
                DepositStatus = depositStatus,

                // BaseEntity audit fields
                CreatedBy = entity.CreatedBy,
                CreatedByUserName = entity.CreatedByUserName ?? string.Empty,
                CreatedTime = entity.CreatedTime,
                UpdatedBy = entity.UpdatedBy,
                UpdatedByUserName = entity.UpdatedByUserName ?? string.Empty,
                UpdatedTime = entity.UpdatedTime,
            };

            return item;
        }

        #endregion

        #endregion

        #region Hr

        #region JobPost

        public static JobPostModel ToModel(this Lada.Framework.Data.Domains.Hr.JobPost entity)
        {
            return Profiles.HrMappingExtensions.ToModel(entity);
        }

        public static Items.Hr.JobPostItem ToItem(this Lada.Framework.Data.Domains.Hr.JobPost entity)
        {
            return Profiles.HrMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Hr.JobPost ToEntity(this JobPostModel model)
        {
            return Profiles.HrMappingExtensions.ToEntity(model);
        }

        #endregion


        #region Candidate

        public static CandidateModel ToModel(this Lada.Framework.Data.Domains.Hr.Candidate entity)
        {
            return Profiles.HrMappingExtensions.ToModel(entity);
        }

        public static CandidateReviewModel ToReviewModel(this Lada.Framework.Data.Domains.Hr.Candidate entity)
        {
            return Profiles.HrMappingExtensions.ToReviewModel(entity);
        }

        public static Items.Hr.CandidateItem ToItem(this Lada.Framework.Data.Domains.Hr.Candidate entity)
        {
            return Profiles.HrMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Hr.Candidate ToEntity(this CandidateModel model)
        {
            return Profiles.HrMappingExtensions.ToEntity(model);
        }

        #endregion

        #region Attendance

        /// <summary>
        /// Convert Attendance entity to AttendanceItem
        /// </summary>
        /// <param name="entity">Attendance entity</param>
        /// <returns>AttendanceItem</returns>
        public static Items.Hr.AttendanceItem ToItem(this Lada.Framework.Data.Domains.Hr.Attendance entity)
        {
            return Profiles.HrMappingExtensions.ToItem(entity);
        }

        /// <summary>
        /// Convert Attendance entity to AttendanceItem with media URLs populated from UnifiedMediaService
        /// </summary>
        /// <param name="entity">Attendance entity</param>
        /// <param name="unifiedMediaService">UnifiedMediaService for getting media URLs</param>
        /// <returns>AttendanceItem with media URLs</returns>
        public static async Task<Items.Hr.AttendanceItem> ToItemWithMedia(
            this Lada.Framework.Data.Domains.Hr.Attendance entity,
            Lada.Framework.Infrastructures.Services.IUnifiedMediaService unifiedMediaService)
        {
            // Asynchronous because media URLs come from the media service. Callers must await it,
            // unlike the plain ToItem.
            return await Profiles.HrMappingExtensions.ToItemWithMedia(entity, unifiedMediaService);
        }

        #endregion
        #endregion

        #region Cms Configuration

        #region ScriptConfig

        /// <summary>
        /// Convert entity to ScriptConfigModel
        /// </summary>
        /// <param name="entity">ScriptConfig entity</param>
        /// <returns>ScriptConfigModel</returns>
        public static Models.Cms.ScriptConfigModel ToModel(this Lada.Framework.Data.Domains.Cms.ScriptConfig entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Cms.ScriptConfig, Models.Cms.ScriptConfigModel>();
        }

        /// <summary>
        /// Convert entity to ScriptConfigItem
        /// </summary>
        /// <param name="entity">ScriptConfig entity</param>
        /// <returns>ScriptConfigItem</returns>
        public static Items.Cms.ScriptConfigItem ToItem(this Lada.Framework.Data.Domains.Cms.ScriptConfig entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Cms.ScriptConfig, Items.Cms.ScriptConfigItem>();
        }

        /// <summary>
        /// Convert ScriptConfigModel to entity
        /// </summary>
        /// <param name="model">ScriptConfigModel</param>
        /// <returns>ScriptConfig entity</returns>
        public static Lada.Framework.Data.Domains.Cms.ScriptConfig ToEntity(this Models.Cms.ScriptConfigModel model)
        {
            return model.MapTo<Models.Cms.ScriptConfigModel, Lada.Framework.Data.Domains.Cms.ScriptConfig>();
        }

        #endregion

        #endregion

        #region FuelRefill

        /// <summary>
        /// Convert FuelRefill entity to FuelRefillItem (for callcenter list)
        /// </summary>
        /// <param name="entity">FuelRefill entity</param>
        /// <returns>FuelRefillItem</returns>
        public static FuelRefillItem ToItem(this Lada.Framework.Data.Domains.Trucks.FuelRefill entity)
        {
            // Hand-written mapping rather than AutoMapper. A new entity field therefore does not
            // appear in the item until it is added here.
            return new FuelRefillItem
            {
                Id = entity.Id,
                TruckActivityId = 0, // Real system không có TruckActivity
                TruckId = entity.TruckId,
                TruckLicensePlate = entity.Truck?.LicensePlate ?? string.Empty,
                DriverId = entity.DriverId,
                DriverName = entity.Driver?.UserName ?? string.Empty,
                DriverFullName = entity.Driver?.FullName ?? string.Empty,
                FuelCardId = entity.FuelCardId,
                FuelCardNumber = entity.FuelCard?.CardNumber,
                PreviousOdo = entity.PreviousOdo,
                CurrentOdo = entity.CurrentOdo,
                DistanceKm = entity.DistanceKm,
                Amount = entity.Amount,
                UnitPrice = entity.UnitPrice,
                ActualLiters = entity.ActualLiters,
                FuelQuotaPer100Km = entity.FuelQuotaPer100Km,
                QuotaLiters = entity.QuotaLiters,
                DifferenceLiters = entity.DifferenceLiters,
                PaymentMethod = entity.PaymentMethod,
                StationName = entity.StationName,
                StationAddress = entity.StationAddress,
                RefillTime = entity.RefillTime,
                FuelCardTransactionId = entity.FuelCardTransactionId,
                Notes = entity.Notes,
                Status = entity.Status,
                RejectReason = entity.RejectReason,
                CreatedTime = entity.CreatedTime,
                MediaItems = entity.FuelRefillMedias?.Select(m => new Items.Trucks.TruckActivityMediaItem
                {
                    Id = m.Id,
                    MediaId = m.MediaId,
                    MediaUrl = m.Media?.SystemPath ?? string.Empty,
                    MediaType = m.MediaType,
                    DisplayOrder = m.DisplayOrder
                }).ToList() ?? new List<Items.Trucks.TruckActivityMediaItem>()
            };
        }

        #endregion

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

        public static RewardPenaltyTicketModel ToModel(this Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket, RewardPenaltyTicketModel>();
        }

        public static Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket ToEntity(this RewardPenaltyTicketModel model)
        {
            return model.MapTo<RewardPenaltyTicketModel, Lada.Framework.Data.Domains.Rewards.RewardPenaltyTicket>();
        }

        #endregion

        #region Training

        #region TrainingCourse

        /// <summary>
        /// Convert TrainingCourse entity to TrainingCourseItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.CourseItem ToItem(this Entity.TrainingCourse entity)
        {
            // AutoMapper produces the base item, then PermissionNames is overwritten from
            // CoursePermissions. Permission links whose Permission is not loaded are dropped. With
            // no permissions, the mapped value is left as AutoMapper set it.
            var item = entity.MapTo<Entity.TrainingCourse, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.CourseItem>();

            // Map permission names
            if (entity.CoursePermissions != null && entity.CoursePermissions.Any())
            {
                item.PermissionNames = entity.CoursePermissions
                    .Where(cp => cp.Permission != null)
                    .Select(cp => cp.Permission.Name)
                    .ToList();
            }

            return item;
        }

        /// <summary>
        /// Convert TrainingCourse entity to CourseModel
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel ToModel(this Entity.TrainingCourse entity)
        {
            return entity.MapTo<Entity.TrainingCourse, Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel>();
        }

        /// <summary>
        /// Convert CourseModel to TrainingCourse entity
        /// </summary>
        public static Entity.TrainingCourse ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel model)
        {
            return model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Training.CourseModel, Entity.TrainingCourse>();
        }

        #endregion

        #region TrainingSection

        /// <summary>
        /// Convert TrainingSection entity to SectionItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.SectionItem ToItem(this Entity.TrainingSection entity)
        {
            return entity.MapTo<Entity.TrainingSection, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.SectionItem>();
        }

        /// <summary>
        /// Convert TrainingSection entity to SectionModel
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel ToModel(this Entity.TrainingSection entity)
        {
            return entity.MapTo<Entity.TrainingSection, Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel>();
        }

        /// <summary>
        /// Convert SectionModel to TrainingSection entity
        /// </summary>
        public static Entity.TrainingSection ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel model)
        {
            return model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Training.SectionModel, Entity.TrainingSection>();
        }

        #endregion

        #region TrainingLesson

        /// <summary>
        /// Convert TrainingLesson entity to LessonItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonItem ToItem(this Entity.TrainingLesson entity)
        {
            return entity.MapTo<Entity.TrainingLesson, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonItem>();
        }

        /// <summary>
        /// Convert TrainingLesson entity to LessonModel
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel ToModel(this Entity.TrainingLesson entity)
        {
            return entity.MapTo<Entity.TrainingLesson, Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel>();
        }

        /// <summary>
        /// Convert LessonModel to TrainingLesson entity
        /// </summary>
        public static Entity.TrainingLesson ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel model)
        {
            return model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Training.LessonModel, Entity.TrainingLesson>();
        }

        #endregion

        #region TrainingLessonMedia

        /// <summary>
        /// Convert TrainingLessonMedia entity to LessonMediaItem
        /// </summary>
        public static Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonMediaItem ToItem(this Entity.TrainingLessonMedia entity)
        {
            return entity.MapTo<Entity.TrainingLessonMedia, Soldevel.BackEnd.Infrastructures.DTO.Items.Training.LessonMediaItem>();
        }

        #endregion

        #endregion
    }
}

/*
 * Registers AutoMapper type maps between the order domain entities (orders, addresses, packages,
 * finance, operations and tracks) and the models and items the back end accepts and returns.
 * Inbound maps turn submitted models into entities, mostly by matching property names, and replace
 * null or empty optional strings with "" on addresses and tracks. Outbound maps flatten related
 * entities such as Customer, OrderOps, OrderFin and Agency into display fields, and use "", 0 or
 * PayFeeType.None when the related entity is null. Weights and dimensions go through UnitConverter
 * on three of the four outbound package maps. Nested collections such as packages and addresses
 * are converted through whichever registered map matches their element type.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.DTO.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// Each CreateMap call registers only one direction. Types that travel both ways, such as
/// OrderModel and Order or OrderAddressModel and OrderAddress, therefore appear twice, and the two
/// directions can behave differently: the inbound address and track maps replace empty strings,
/// while their outbound maps do not. Members with no ForMember or ForPath entry are filled by
/// AutoMapper's name matching. If a property is renamed on only one side, it stops being copied and
/// keeps its default, unless the configuration is validated. Ignore leaves the marked destination
/// member at its default value.
/// </summary>
public class OrdersMappingProfile : Profile
{
    /// <summary>
    /// ForPath writes into a nested object on the destination, such as General on OrderDetailModel
    /// or OrderOps on OpsOrderItem, so that object is assembled from several flat source members.
    /// The detail CustomerName prefers UserName and falls back to FullName only when UserName is
    /// null or empty. For example, UserName "" with FullName "X" gives "X", and no customer gives
    /// "". OrderItem, by contrast, always uses FullName. Status, PhysicalStatus and OrderDirection
    /// become 0 when OrderOps is missing. The export map turns status and PayFeeType values into
    /// text with ToString. It takes ChargeWeight from OrderFin, whereas the driver history
    /// TotalWeight comes from Order.ChargeWeight.
    /// </summary>
    public OrdersMappingProfile()
    {
        // ✅ MAP IN - Model → Entity (User input for Create/Update)
        CreateMap<OrderModel, Order>();

        // ✅ MAP OUT - Entity → Model (Legacy support)
        CreateMap<Order, OrderModel>();

        // ✅ MAP OUT - Entity → Item (List/Table display)
        CreateMap<Order, OrderItem>()
            .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
            .ForMember(dest => dest.CustomerPhone, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.PhoneNumber : ""))
            .ForMember(dest => dest.CustomerUserName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.UserName : ""));

        // Maps Order to OpsOrderItem by name matching alone. The OrderOps → OpsOrderItem map
        // further down fills Code, Note, SaleId and the nested OrderOps fields explicitly, so the
        // members that get filled depend on whether an Order or an OrderOps is passed as the
        // source. A change to one of these two maps does not carry over to the other.
        CreateMap<Order, OpsOrderItem>();

        // ✅ MAP OUT - Entity → DetailsModel (Order Details/General structure)
        CreateMap<Lada.Framework.Data.Domains.Orders.Order, OrderDetailModel>()
            .ForMember(dest => dest.Finance, opt => opt.MapFrom(src => src.OrderFin))
            .ForMember(dest => dest.Packages, opt => opt.MapFrom(src => src.Packages))

            // General properties
            .ForPath(dest => dest.General.Code, opt => opt.MapFrom(src => src.Code))
            .ForPath(dest => dest.General.CustomerId, opt => opt.MapFrom(src => src.CustomerId))
            .ForPath(dest => dest.General.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? (string.IsNullOrEmpty(src.Customer.UserName) ? src.Customer.FullName : src.Customer.UserName) : ""))
            .ForPath(dest => dest.General.Status, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.Status : 0))
            .ForPath(dest => dest.General.PhysicalStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.PhysicalStatus : 0))
            .ForPath(dest => dest.General.OrderDirection, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.OrderDirection : 0))
            .ForPath(dest => dest.General.PicUserName, opt => opt.MapFrom(src => src.OrderOps.PicUserName))
            .ForPath(dest => dest.General.CreatedTime, opt => opt.MapFrom(src => src.CreatedTime))
            .ForPath(dest => dest.General.UpdatedTime, opt => opt.MapFrom(src => src.UpdatedTime));
            

        // ========== ORDER ADDRESS ==========

        // ✅ MAP IN - Model → Entity
        CreateMap<OrderAddressModel, OrderAddress>()
            // Handle nullables
            .ForMember(dest => dest.PhoneNumber2, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.PhoneNumber2) ? "" : src.PhoneNumber2))
            .ForMember(dest => dest.Address2, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.Address2) ? "" : src.Address2));

        // ✅ MAP OUT - Entity → Model
        CreateMap<OrderAddress, OrderAddressModel>();

        // ✅ MAP OUT - Entity → Item (List/Table display)
        CreateMap<OrderAddress, OrderAddressItem>()
            .ForMember(dest => dest.AddressLevelType, opt => opt.MapFrom(src => (int)src.AddressLevelType))
            .ForMember(dest => dest.CoordSource, opt => opt.Ignore());

        // ✅ MAP OUT - Entity → DetailsModel (Order Details)
        CreateMap<OrderAddress, OrderDetailAddressModel>()
            .ForMember(dest => dest.CoordSource, opt => opt.Ignore());

        // Copies an address entity into UpdateOrderAddressModel by name matching only. There are
        // no per-member rules here: the empty-string substitution belongs to the inbound
        // OrderAddressModel map, and the int cast of AddressLevelType belongs to the item map.
        // Every matched value therefore comes across exactly as stored on the entity.
        CreateMap<OrderAddress, UpdateOrderAddressModel>();

        // ========== ORDER PACKAGE ==========

        // ✅ MAP IN - Model → Entity
        CreateMap<OrderPackageModel, OrderPackage>();

        // ✅ MAP OUT - Entity → Model (Weight: g → kg, Dimension: mm → cm)
        CreateMap<OrderPackage, OrderPackageModel>()
            .ForMember(dest => dest.Weight, opt => opt.MapFrom(src => UnitConverter.ConvertWeightToKilogram(src.Weight)))
            .ForMember(dest => dest.SubTotalWeight, opt => opt.MapFrom(src => UnitConverter.ConvertWeightToKilogram(src.SubTotalWeight)))
            .ForMember(dest => dest.Length, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Length)))
            .ForMember(dest => dest.Width, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Width)))
            .ForMember(dest => dest.Height, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Height)));

        // ✅ MAP OUT - Entity → Item (List/Table display)
        CreateMap<OrderPackage, OrderPackageItem>();
        // Applies the same five UnitConverter calls as the OrderPackageModel map. It also sets
        // WeightUnit and DimensionUnit to the fixed values Kilogram and Centimeter, whatever the
        // entity holds, so the unit labels describe the converted numbers. If the conversions
        // change, these constants no longer match. The OrderPackageItem map just above has no
        // conversion, so its numbers stay in the stored units. A change to one converting package
        // map is not picked up by the other two, since each repeats the calls.
        CreateMap<OrderPackage, OrderPackageResponseItem>()
            .ForMember(dest => dest.Weight, opt => opt.MapFrom(src => UnitConverter.ConvertWeightToKilogram(src.Weight)))
            .ForMember(dest => dest.SubTotalWeight, opt => opt.MapFrom(src => UnitConverter.ConvertWeightToKilogram(src.SubTotalWeight)))
            .ForMember(dest => dest.Length, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Length)))
            .ForMember(dest => dest.Width, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Width)))
            .ForMember(dest => dest.Height, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Height)))
            .ForMember(dest => dest.WeightUnit, opt => opt.MapFrom(src => UnitOfWeight.Kilogram))
            .ForMember(dest => dest.DimensionUnit, opt => opt.MapFrom(src => UnitOfDistance.Centimeter));

        // ✅ MAP OUT - Entity → DetailsModel (Order Details/Packages structure)
        CreateMap<OrderPackage, OrderDetailPackageModel>()
            .ForMember(dest => dest.Weight, opt => opt.MapFrom(src => UnitConverter.ConvertWeightToKilogram(src.Weight)))
            .ForMember(dest => dest.SubTotalWeight, opt => opt.MapFrom(src => UnitConverter.ConvertWeightToKilogram(src.SubTotalWeight)))
            .ForMember(dest => dest.Length, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Length)))
            .ForMember(dest => dest.Width, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Width)))
            .ForMember(dest => dest.Height, opt => opt.MapFrom(src => UnitConverter.ConvertDimensionToCentimeter(src.Height)));

        // ========== ORDER FIN ==========

        // ✅ MAP IN - Model → Entity
        CreateMap<OrderFinModel, OrderFin>();

        // ✅ MAP OUT - Entity → Item (List/Table display)
        CreateMap<OrderFin, OrderFinItem>()
            .ForMember(dest => dest.SourceFeeStage, opt => opt.MapFrom(src => src.SourceFeeStage))
            .ForMember(dest => dest.DestFeeStage, opt => opt.MapFrom(src => src.DestFeeStage))
            .ForMember(dest => dest.ReconciliationAmount, opt => opt.MapFrom(src => src.ReconciliationAmount));

        // ✅ MAP OUT - Entity → DetailsModel (Order Details/Finance structure)
        CreateMap<OrderFin, OrderDetailFinModel>()
            .ForMember(dest => dest.ReconciliationAmount, opt => opt.MapFrom(src => src.ReconciliationAmount));

        // Copies finance fields into UpdateOrderFinModel by name matching only. The item and
        // detail finance maps name ReconciliationAmount explicitly, but here that field and all
        // the others are matched purely by name. Renaming a finance property on only one side
        // leaves the matching update field at its default.
        CreateMap<OrderFin, UpdateOrderFinModel>();

        // ========== ORDER OPS ==========
        // ✅ MAP IN - Model → Entity
        CreateMap<OrderOpsModel, OrderOps>();

        // ✅ MAP OUT - Entity → Item (List/Table display)
        CreateMap<OrderOps, OrderOpsItem>();

        // ✅ MAP OUT - Entity → Operations View (derives params like DriverApp)
        CreateMap<OrderOps, OpsOrderItem>()
            .ForMember(dest => dest.Code, opt => opt.MapFrom(src => src.Order != null ? src.Order.Code : ""))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.Note, opt => opt.MapFrom(src => src.Order != null ? src.Order.Note : ""))
            .ForMember(dest => dest.SaleId, opt => opt.MapFrom(src => src.Order != null ? src.Order.SaleId : 0))
            .ForMember(dest => dest.OrderFin, opt => opt.MapFrom(src => src.Order.OrderFin))
            .ForMember(dest => dest.Addresses, opt => opt.MapFrom(src => src.Order.Addresses))
            .ForMember(dest => dest.Packages, opt => opt.MapFrom(src => src.Order.Packages))
            .ForPath(dest => dest.OrderOps.OrderDirection, opt => opt.MapFrom(src => src.OrderDirection))
            .ForPath(dest => dest.OrderOps.Status, opt => opt.MapFrom(src => src.Status))
            .ForPath(dest => dest.OrderOps.PhysicalStatus, opt => opt.MapFrom(src => src.PhysicalStatus))
            .ForPath(dest => dest.OrderOps.StatusContent, opt => opt.MapFrom(src => src.StatusContent))
            .ForPath(dest => dest.OrderOps.PicId, opt => opt.MapFrom(src => src.PicId))
            .ForPath(dest => dest.OrderOps.PicUserName, opt => opt.MapFrom(src => src.PicUserName))
            .ForPath(dest => dest.OrderOps.PickupNote, opt => opt.MapFrom(src => src.PickupNote))
            .ForPath(dest => dest.OrderOps.DeliveryNote, opt => opt.MapFrom(src => src.DeliveryNote))
            .ForPath(dest => dest.OrderOps.DisplayOrder, opt => opt.MapFrom(src => src.DisplayOrder))
            .ForMember(dest => dest.PickupTime, opt => opt.MapFrom(src => src.PickupTime))
            .ForMember(dest => dest.DeliveryDate, opt => opt.MapFrom(src => src.DeliveryDate));

        // ✅ MAP OUT - Entity → Item (Driver order history)
        CreateMap<OrderOps, DriverOrderHistoryItem>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.Code, opt => opt.MapFrom(src => src.Order != null ? src.Order.Code : ""))
            .ForMember(dest => dest.PickedupByUserName, opt => opt.MapFrom(src => src.PickedupByUserName))
            .ForMember(dest => dest.PickedupByFullName, opt => opt.Ignore())
            .ForMember(dest => dest.DeliveredByUserName, opt => opt.MapFrom(src => src.DeliveredByUserName))
            .ForMember(dest => dest.DeliveredByFullName, opt => opt.Ignore())
            .ForMember(dest => dest.SenderName, opt => opt.Ignore())
            .ForMember(dest => dest.SenderPhone, opt => opt.Ignore())
            .ForMember(dest => dest.SenderAddress, opt => opt.Ignore())
            .ForMember(dest => dest.ReceiverName, opt => opt.Ignore())
            .ForMember(dest => dest.ReceiverPhone, opt => opt.Ignore())
            .ForMember(dest => dest.ReceiverAddress, opt => opt.Ignore())
            .ForMember(dest => dest.Addresses, opt => opt.MapFrom(src => src.Order.Addresses))
            .ForMember(dest => dest.Packages, opt => opt.MapFrom(src => src.Order.Packages))
            .ForMember(dest => dest.PackageContent, opt => opt.Ignore())
            .ForMember(dest => dest.TotalPackages, opt => opt.Ignore())
            .ForMember(dest => dest.TotalWeight, opt => opt.MapFrom(src => src.Order != null ? src.Order.ChargeWeight : 0))
            .ForMember(dest => dest.TotalFee, opt => opt.MapFrom(src => src.Order != null ? src.Order.TotalFee : 0))
            .ForMember(dest => dest.CollectAmount, opt => opt.MapFrom(src => src.Order != null ? src.Order.CollectAmount : 0))
            .ForMember(dest => dest.PayFeeType, opt => opt.MapFrom(src => src.Order != null && src.Order.OrderFin != null ? src.Order.OrderFin.PayFeeType : PayFeeType.None))
            .ForMember(dest => dest.PickupTime, opt => opt.MapFrom(src => src.PickupTime))
            .ForMember(dest => dest.DeliveryDate, opt => opt.MapFrom(src => src.DeliveryDate))
            .ForMember(dest => dest.OrderStatus, opt => opt.MapFrom(src => src.Status))
            .ForMember(dest => dest.OrderPhysicalStatus, opt => opt.MapFrom(src => src.PhysicalStatus))
            .ForMember(dest => dest.MediaUrls, opt => opt.Ignore());

        // ✅ MAP OUT - Entity → Item (For Lists/History - OrderTrackItem)
        CreateMap<Lada.Framework.Data.Domains.Orders.OrderTrack, OrderTrackItem>()
            .ForMember(dest => dest.AgencyName, opt => opt.MapFrom(src => src.Agency != null ? src.Agency.Name : ""));

        // ✅ MAP OUT - Entity → DetailsModel (Order Details Tracking)
        CreateMap<Lada.Framework.Data.Domains.Orders.OrderTrack, OrderDetailTrackModel>()
            .ForMember(dest => dest.AgencyName, opt => opt.MapFrom(src => src.Agency != null ? src.Agency.Name : ""));

        // ✅ MAP IN - OrderTrackModel → Entity (for track updates)
        CreateMap<OrderTrackModel, Lada.Framework.Data.Domains.Orders.OrderTrack>()
            .ForMember(dest => dest.DataAfter, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.DataAfter) ? "" : src.DataAfter))
            .ForMember(dest => dest.DataBefore, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.DataBefore) ? "" : src.DataBefore));

        // ========== ORDER EXPORT ==========
        // ✅ MAP OUT - Entity → Item (For Export)
        CreateMap<Order, BasicOrderExportItem>()
            .ForMember(dest => dest.OrderId, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.OrderCode, opt => opt.MapFrom(src => src.Code))
            .ForMember(dest => dest.PartnerCode, opt => opt.MapFrom(src => src.PartnerCode))
            .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
            .ForMember(dest => dest.SaleName, opt => opt.Ignore())
            .ForMember(dest => dest.SenderName, opt => opt.Ignore())
            .ForMember(dest => dest.SenderAddress, opt => opt.Ignore())
            .ForMember(dest => dest.SenderPhone, opt => opt.Ignore())
            .ForMember(dest => dest.ReceiverName, opt => opt.Ignore())
            .ForMember(dest => dest.ReceiverAddress, opt => opt.Ignore())
            .ForMember(dest => dest.ReceiverPhone, opt => opt.Ignore())
            .ForMember(dest => dest.OrderStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.Status.ToString() : ""))
            .ForMember(dest => dest.OrderPhysicalStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.PhysicalStatus.ToString() : ""))
            .ForMember(dest => dest.OrderCreatedTime, opt => opt.MapFrom(src => src.CreatedTime))
            .ForMember(dest => dest.PickupTime, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.PickupTime : null))
            .ForMember(dest => dest.DeliveryTime, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.DeliveryDate : null))
            .ForMember(dest => dest.ChargeWeight, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ChargeWeight : 0))
            .ForMember(dest => dest.TotalPackages, opt => opt.Ignore())
            .ForMember(dest => dest.TotalWeight, opt => opt.Ignore())
            .ForMember(dest => dest.PackageContent, opt => opt.Ignore())
            .ForMember(dest => dest.Note, opt => opt.MapFrom(src => src.Note))
            .ForMember(dest => dest.TotalFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.TotalFee : 0))
            .ForMember(dest => dest.CollectAmount, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CollectAmount : 0))
            .ForMember(dest => dest.PayFeeType, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.PayFeeType.ToString() : ""))
            .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
            .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedBy))
            .ForMember(dest => dest.CreatedByUserName, opt => opt.MapFrom(src => src.CreatedByUserName))
            .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => src.CreatedTime))
            .ForMember(dest => dest.UpdatedBy, opt => opt.MapFrom(src => src.UpdatedBy))
            .ForMember(dest => dest.UpdatedByUserName, opt => opt.MapFrom(src => src.UpdatedByUserName))
            .ForMember(dest => dest.UpdatedTime, opt => opt.MapFrom(src => src.UpdatedTime));
    }
}

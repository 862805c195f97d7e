/*
 * Converts order-related domain entities into API models, list items and detail views, and turns
 * request models back into entities. Every method is a one-line extension that passes an explicit
 * source and destination type pair to the generic MapTo helper. Orders, addresses, packages,
 * financial, operation and tracking records each get their own group of methods. The method name
 * picks the target shape, and the compiler picks the overload from the receiver's static type. No
 * method adds logic of its own, so any field handling belongs to whatever map serves that type
 * pair.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Lada.Framework.Data.Domains.Orders;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class OrdersMappingExtensions
{
    public static OrderModel ToModel(this Order entity)
    {
        return entity.MapTo<Order, OrderModel>();
    }

    /// <summary>
    /// This reverses ToModel above, so a field added to Order or OrderModel needs handling in both
    /// the Order-to-OrderModel and OrderModel-to-Order pairs to survive a round trip.
    /// </summary>
    public static Order ToEntity(this OrderModel entity)
    {
        return entity.MapTo<OrderModel, Order>();
    }
    
    public static OrderItem ToItem(this Order entity)
    {
        return entity.MapTo<Order, OrderItem>();
    }
    
    /// <summary>
    /// OpsOrderItem is also built from OrderOps by ToOpsOrderItem further down. Because these are
    /// two different source types, a new OpsOrderItem field has to be supplied for both Order and
    /// OrderOps.
    /// </summary>
    public static OpsOrderItem ToOpsItem(this Order entity)
    {
        return entity.MapTo<Order, OpsOrderItem>();
    }
    
    public static OrderDetailModel ToDetailModel(this Order entity)
    {
        return entity.MapTo<Order, OrderDetailModel>();
    }
    
    /// <summary>
    /// OrderAddress
    /// </summary>
    
    public static OrderAddress ToEntity(this OrderAddressModel entity)
    {
        return entity.MapTo<OrderAddressModel, OrderAddress>();
    }
    
    public static OrderAddressModel ToModel(this OrderAddress entity)
    {
        return entity.MapTo<OrderAddress, OrderAddressModel>();
    }
    
    public static UpdateOrderAddressModel ToUpdateModel(this OrderAddress entity)
    {
        return entity.MapTo<OrderAddress, UpdateOrderAddressModel>();
    }
    
    public static OrderAddressItem ToItem(this OrderAddress entity)
    {
        return entity.MapTo<OrderAddress, OrderAddressItem>();
    }
    
    /// <summary>
    /// This overload binds only to List&lt;OrderAddress&gt;, so an array or other IEnumerable will
    /// not reach it without ToList first. The whole list is handed to MapTo as one List-to-List
    /// pair rather than mapped item by item here.
    /// </summary>
    public static List<OrderAddressItem> ToItem(this List<OrderAddress> entity)
    {
        return entity.MapTo<List<OrderAddress>, List<OrderAddressItem>>();
    }
    
    /// <summary>
    /// Orders Package
    /// </summary>
    
    public static OrderPackage ToEntity(this OrderPackageModel entity)
    {
        return entity.MapTo<OrderPackageModel, OrderPackage>();
    }
    
    public static OrderPackageModel ToModel(this OrderPackage entity)
    {
        return entity.MapTo<OrderPackage, OrderPackageModel>();
    }
    
    public static OrderPackageItem ToItem(this OrderPackage entity)
    {
        return entity.MapTo<OrderPackage, OrderPackageItem>();
    }
    
    public static OrderPackageResponseItem ToResponseItem(this OrderPackage entity)
    {
        return entity.MapTo<OrderPackage, OrderPackageResponseItem>();
    }
    
    public static List<OrderPackageItem> ToItem(this List<OrderPackage> entity)
    {
        return entity.MapTo<List<OrderPackage>, List<OrderPackageItem>>();
    }
    
    /// <summary>
    /// Like the other list overloads, this maps the list as one List-to-List pair. Its element
    /// result is the response shape, not the OrderPackageItem that ToItem returns.
    /// </summary>
    public static List<OrderPackageResponseItem> ToResponseItem(this List<OrderPackage> entity)
    {
        return entity.MapTo<List<OrderPackage>, List<OrderPackageResponseItem>>();
    }
    
    
    /// <summary>
    /// Orders Financial
    /// </summary>
    
    public static OrderFin ToEntity(this OrderFinModel entity)
    {
        return entity.MapTo<OrderFinModel, OrderFin>();
    }
    
    public static OrderFinItem ToItem(this OrderFin entity)
    {
        return entity.MapTo<OrderFin, OrderFinItem>();
    }
    
    public static UpdateOrderFinModel ToUpdateModel(this OrderFin entity)
    {
        return entity.MapTo<OrderFin, UpdateOrderFinModel>();
    }
    
    /// <summary>
    /// Orders Operation
    /// </summary>
    
    public static OrderOps ToEntity(this OrderOpsModel entity)
    {
        return entity.MapTo<OrderOpsModel, OrderOps>();
    }
    
    public static OrderOpsItem ToItem(this OrderOps entity)
    {
        return entity.MapTo<OrderOps, OrderOpsItem>();
    }
    
    /// <summary>
    /// This is named differently from ToOpsItem because it starts from OrderOps rather than the
    /// whole Order, even though both produce OpsOrderItem.
    /// </summary>
    public static OpsOrderItem ToOpsOrderItem(this OrderOps entity)
    {
        return entity.MapTo<OrderOps, OpsOrderItem>();
    }
    
    /// <summary>
    /// The driver history view is built from the operation record alone, so it sees no Order fields
    /// beyond those that OrderOps itself carries.
    /// </summary>
    public static DriverOrderHistoryItem ToDriverOrderHistoryItem(this OrderOps entity)
    {
        return entity.MapTo<OrderOps, DriverOrderHistoryItem>();
    }
    
    /// <summary>
    /// Orders Tracking
    /// </summary>
    
    public static OrderTrack ToEntity(this OrderTrackModel entity)
    {
        return entity.MapTo<OrderTrackModel, OrderTrack>();
    }
    
    public static OrderTrackItem ToItem(this OrderTrack entity)
    {
        return entity.MapTo<OrderTrack, OrderTrackItem>();
    }
    
    public static List<OrderTrackItem> ToItem(this List<OrderTrack> entity)
    {
        return entity.MapTo<List<OrderTrack>, List<OrderTrackItem>>();
    }
    
    
    
    /// <summary>
    /// OrderTimeTrack has only the model-to-entity direction in this class, with no ToItem or
    /// ToModel counterpart.
    /// </summary>
    public static OrderTimeTrack ToEntity(this OrderTimeTrackModel entity)
    {
        return entity.MapTo<OrderTimeTrackModel, OrderTimeTrack>();
    }
}

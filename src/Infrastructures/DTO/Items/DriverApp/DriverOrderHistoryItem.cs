/*
 * Summarises one order for the driver: code and id, who picked up and delivered it, sender and
 * receiver details, package content, count and weight, pickup and delivery times, fee and collect
 * amounts, media links, and pay-fee, order and physical status with description strings. The raw
 * address and package lists are carried but kept out of JSON output.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;

/// <summary>
/// Driver-facing order summary.
/// </summary>
public class DriverOrderHistoryItem : BaseItem<int>
{
    public string Code { get; set; }
    public int OrderId { get; set; }

    public string PickedupByUserName { get; set; }
    public string PickedupByFullName { get; set; }
    public string DeliveredByUserName { get; set; }
    public string DeliveredByFullName { get; set; }

    public string SenderName { get; set; }
    public string SenderPhone { get; set; }
    public string SenderAddress { get; set; }

    /// <summary>
    /// Both the Newtonsoft and the System.Text.Json ignore attributes are set, so the list stays
    /// out of output whichever serializer runs.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public List<OrderAddressItem> Addresses { get; set; }

    /// <summary>
    /// MediaUrls starts as an empty list, while Addresses and Packages have no initializer and stay
    /// null until set.
    /// </summary>
    public List<string> MediaUrls { get; set; } = new();

    public string ReceiverName { get; set; }
    public string ReceiverPhone { get; set; }
    public string ReceiverAddress { get; set; }

    public string PackageContent { get; set; }
    public int TotalPackages { get; set; }
    public double TotalWeight { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    [JsonIgnore]
    public List<OrderPackageItem> Packages { get; set; }

    public DateTimeOffset? PickupTime { get; set; }
    public DateTimeOffset? DeliveryDate { get; set; }

    /// <summary>
    /// Amounts here are double, unlike the decimal amounts in the driver finance item.
    /// </summary>
    public double TotalFee { get; set; }
    public double CollectAmount { get; set; }

    public OrderFinEnum.PayFeeType PayFeeType { get; set; }
    public string PayFeeTypeStr => EnumHelper.GetDescription(PayFeeType);

    public OrderStatus OrderStatus { get; set; }
    public OrderPhysicalStatus OrderPhysicalStatus { get; set; }

    /// <summary>
    /// Computed on each read from the enum descriptions, so they always match the current statuses.
    /// </summary>
    public string OrderStatusStr => EnumHelper.GetDescription(OrderStatus);
    public string OrderPhysicalStatusStr => EnumHelper.GetDescription(OrderPhysicalStatus);
}

/*
 * Carries one order's financial view for the driver app: fees, collect amount and their total,
 * order, physical and pay-fee status each with a description string, formatted creation and
 * collection times, customer, route and address data, and cashier and deposit details. Every Str
 * property and TotalAmount is computed on read, not stored. Ward ids ride along but are left out
 * of System.Text.Json output.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;

public class DriverFinOrderItem : BaseItem<int>
{
    public int OrderId { get; set; }
    public string OrderCode { get; set; } = string.Empty;
    public string PartnerCode { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public decimal SourceFee { get; set; }
    public decimal DestFee { get; set; }
    public decimal CollectAmount { get; set; }
    /// <summary>
    /// Recomputed on each read, e.g. SourceFee 20000 + DestFee 15000 + CollectAmount 500000 gives
    /// 535000.
    /// </summary>
    public decimal TotalAmount => SourceFee + DestFee + CollectAmount;
    public OrderStatus Status { get; set; }
    /// <summary>
    /// The Str properties read each enum's description through EnumHelper on every access, so they
    /// follow the current enum values.
    /// </summary>
    public string StatusStr => EnumHelper.GetDescription(Status);
    public OrderPhysicalStatus PhysicalStatus { get; set; }
    public string PhysicalStatusStr => EnumHelper.GetDescription(PhysicalStatus);
    public OrderFinEnum.PayFeeType PayFeeType { get; set; }
    public string PayFeeTypeStr => EnumHelper.GetDescription(PayFeeType);
    public DateTime CreatedDate { get; set; }
    /// <summary>
    /// CreatedDate is a non-nullable DateTime, so this always yields a formatted string, even when
    /// never set.
    /// </summary>
    public string CreatedDateStr => CreatedDate.ToString("dd/MM/yyyy HH:mm");
    public string CustomerName { get; set; } = string.Empty;
    public string PicUserName { get; set; } = string.Empty;
    public string RouteName { get; set; } = string.Empty;
    public string SourceAddress { get; set; } = string.Empty;
    public string DestAddress { get; set; } = string.Empty;
    public bool IsOriginalCashier { get; set; }
    public string CashierType { get; set; } = string.Empty;
    public DateTimeOffset? CollectedTime { get; set; }
    /// <summary>
    /// An empty string when CollectedTime is null.
    /// </summary>
    public string CollectedTimeStr => CollectedTime?.ToString("dd/MM/yyyy HH:mm") ?? string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string ContactPhone { get; set; } = string.Empty;
    public string ContactAddress { get; set; } = string.Empty;
    public string AddressType { get; set; } = string.Empty;
    public string DepositStatus { get; set; } = string.Empty;

    /// <summary>
    /// This is the System.Text.Json attribute only; Newtonsoft serialization does not honour it and
    /// would still write these ids.
    /// </summary>
    [JsonIgnore]
    public int SourceWardId { get; set; }
    [JsonIgnore]
    public int DestWardId { get; set; }
}

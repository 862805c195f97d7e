using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại địa chỉ của đơn (OrderAddress.Type). The code names each kind many ways (Source, Sender, Pickup, LayHang ...); those names are aliases.
/// DeliveryTo is the return address SetOrderReturn writes (cloned from the source), which the return-delivery list reads as Return.
/// </summary>
public enum AddressType
{
    [Description("Lấy hàng")] Source = 1,
    SOURCE = Source,
    Sender = Source,
    SENDER = Source,
    Send = Source,
    SenderAddress = Source,
    Pickup = Source,
    PICKUP = Source,
    PickupAddress = Source,
    LayHang = Source,
    CollectionFrom = Source,
    [Description("Giao hàng")] Destination = 2,
    DESTINATION = Destination,
    Receiver = Destination,
    RECEIVER = Destination,
    Receive = Destination,
    ReceiverAddress = Destination,
    Delivery = Destination,
    DELIVERY = Destination,
    DeliveryAddress = Destination,
    GiaoHang = Destination,
    Nhan = Destination,
    Ship = Destination,
    [Description("Hoàn hàng")] Return = 3,
    DeliveryTo = Return,
    [Description("Lấy hàng hoàn")] ReturnPickup = 4,
}

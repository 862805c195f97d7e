using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Vận hành của đơn hàng: status, physical status, direction, the person in charge (Pic) and the
/// agencies expected to and that actually picked up, delivered and returned it. Id is the
/// order's Id (one row per order).
/// </summary>
public class OrderOps : BaseEntityWithKey<int>
{
    public virtual Order? Order { get; set; }

    public OrderStatus Status { get; set; }
    public OrderPhysicalStatus PhysicalStatus { get; set; }
    public string? StatusContent { get; set; }
    public OrderDirection OrderDirection { get; set; }

    /// <summary>Người phụ trách hiện tại</summary>
    public int PicId { get; set; }
    public string? PicUserName { get; set; }
    /// <summary>Người phụ trách trước đó</summary>
    public int LastPicId { get; set; }
    public string? LastPicUserName { get; set; }
    public string? PickupNote { get; set; }
    public string? DeliveryNote { get; set; }
    public string? ReturnNote { get; set; }
    /// <summary>Thứ tự hiển thị trong chuyến</summary>
    public int DisplayOrder { get; set; }

    /// <summary>Chi nhánh đang giữ đơn</summary>
    public int AgencyId { get; set; }
    public int ExpectAgencyPickupId { get; set; }
    public int ExpectAgencyDeliveryId { get; set; }
    public int ExpectAgencyReturnId { get; set; }
    public int AgencyPickedupId { get; set; }
    public int AgencyDeliveredId { get; set; }
    public int AgencyReturnedId { get; set; }
    public int? AgencyDeliveryAssignedId { get; set; }
    public int? ReturnAgencyPlannedId { get; set; }

    public int? PickedupById { get; set; }
    public string? PickedupByUserName { get; set; }
    public DateTimeOffset? PickupTime { get; set; }
    public int? DeliveredById { get; set; }
    public string? DeliveredByUserName { get; set; }
    public DateTimeOffset? DeliveryDate { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Mốc thời gian của đơn hàng: pickup, delivery and when each fee reached the head office
/// (Head...FeeTime). Id is the order's Id (one row per order).
/// </summary>
public class OrderTimeTrack : BaseEntityWithKey<int>
{
    public virtual Order? Order { get; set; }

    public DateTimeOffset? PickupTime { get; set; }
    public DateTimeOffset? DeliveryDate { get; set; }
    public DateTimeOffset? ReturnTime { get; set; }

    public DateTimeOffset? SourceFeeTime { get; set; }
    public DateTimeOffset? DestFeeTime { get; set; }
    public DateTimeOffset? TransferFeeTime { get; set; }
    public DateTimeOffset? CodTime { get; set; }
    public DateTimeOffset? DeductCodFeeTime { get; set; }

    public DateTimeOffset? HeadSourceFeeTime { get; set; }
    public DateTimeOffset? HeadDestFeeTime { get; set; }
    public DateTimeOffset? HeadTransferFeeTime { get; set; }
    public DateTimeOffset? HeadCodTime { get; set; }
    public DateTimeOffset? HeadDeductCodFeeTime { get; set; }
}

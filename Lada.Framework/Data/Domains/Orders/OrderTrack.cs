using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Orders;

/// <summary>
/// Một dòng lịch sử đơn hàng: what was done (TrackActionType), by whom (Pic), at which agency,
/// with the data before and after as text.
/// </summary>
public class OrderTrack : BaseEntityWithKey<Guid>
{
    public int OrderId { get; set; }
    public virtual Order? Order { get; set; }
    public string? OrderCode { get; set; }

    public string? Name { get; set; }
    public TrackActionType TrackActionType { get; set; }
    public OrderTrackType OrderTrackType { get; set; }
    public ActionSource ActionSource { get; set; }
    public int? PicId { get; set; }
    public string? PicUserName { get; set; }
    public int? AgencyId { get; set; }
    public virtual Agency? Agency { get; set; }
    public string? PhoneContact { get; set; }
    public string? DataBefore { get; set; }
    public string? DataAfter { get; set; }
    /// <summary>Set on dispatch steps that hand the order to a transit office.</summary>
    public TransitStatus TransitStatus { get; set; }
}

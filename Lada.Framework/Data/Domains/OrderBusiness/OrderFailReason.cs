using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.OrderBusiness;

/// <summary>
/// A reason a driver can give for a failed pickup or delivery; IsMediaRequired asks for a photo,
/// titled MediaTitle.
/// </summary>
public class OrderFailReason : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public OrderFailReasonType Type { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsMediaRequired { get; set; }
    public string? MediaTitle { get; set; }
    public int SortOrder { get; set; }
}

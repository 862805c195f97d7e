using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A fuel card passed from one holder to another, waiting for the receiver to confirm.
/// </summary>
public class FuelCardHandover : BaseEntityWithKey<int>
{
    public int FuelCardId { get; set; }
    public FuelCard FuelCard { get; set; }
    public FuelCardHandoverAction ActionType { get; set; }
    public int? FromUserId { get; set; }
    public int? ToUserId { get; set; }
    public FuelCardHandoverStatus Status { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    public DateTimeOffset? ReturnedAt { get; set; }
}

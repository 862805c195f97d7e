using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Xe tải của một đại lý.
/// </summary>
public class Truck : BaseEntityWithKey<int>
{
    public string? LicensePlate { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public int AgencyId { get; set; }
    public decimal MaxPayload { get; set; }
    public int CargoLength { get; set; }
    public int CargoWidth { get; set; }
    public int CargoHeight { get; set; }
    public OperatingStatus OperatingStatus { get; set; }
    public TruckStatus Status { get; set; }
    /// <summary>Tài xế đang giữ xe; 0 khi không có.</summary>
    public int CurrentDriverId { get; set; }
    public int ManufacturingYear { get; set; }
    public string? RegistrationInfo { get; set; }
    /// <summary>Định mức lít dầu / 100 km.</summary>
    public decimal FuelQuotaPer100Km { get; set; }
    /// <summary>Odo ở lần đổ dầu gần nhất; null trước lần đầu.</summary>
    public int? LastRefillOdo { get; set; }
    /// <summary>Mốc odo (km) ghi nhận trên hồ sơ xe; lần đổ dầu đầu tiên tính từ mốc này.</summary>
    public int? CurrentOdoKm { get; set; }
    public virtual Agency? Agency { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Một lượt AI đọc phiếu bảo dưỡng; giữ kết quả để dùng lại theo mã băm tệp.
/// </summary>
public class TruckMaintenanceSlipReading : BaseEntityWithKey<int>
{
    public int? TruckMaintenanceId { get; set; }
    public int? MediaLinkId { get; set; }
    public int TruckId { get; set; }
    public int AgencyId { get; set; }
    public string? FileSha256 { get; set; }
    public int ProviderId { get; set; }
    public string? Model { get; set; }
    public SlipReadingStatus Status { get; set; }
    public string? ExtractionJson { get; set; }
    public string? MatchJson { get; set; }
    public int? CachedFromReadingId { get; set; }
    public int RematchCount { get; set; }
    public int? InputTokens { get; set; }
    public int? OutputTokens { get; set; }
    public long DurationMs { get; set; }
    public string? ErrorMessage { get; set; }
}

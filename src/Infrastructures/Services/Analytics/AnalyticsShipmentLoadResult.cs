namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Phép đo của một lần nạp kiện hàng; <see cref="Summary"/> tóm tắt chúng dạng khóa=giá trị.
/// </summary>
public sealed class AnalyticsShipmentLoadResult
{
    public long LoadRunId { get; init; }
    public AnalyticsShipmentLoadMode? Mode { get; init; }
    public int Loaded { get; init; }
    public int Removed { get; init; }
    public int Batches { get; init; }

    /// <summary>Số dòng bỏ qua vì không có thời điểm tạo.</summary>
    public int SkippedNoCreatedTime { get; init; }

    /// <summary>Số dòng phải dùng VAT dự phòng.</summary>
    public int VatFallback { get; init; }

    /// <summary>Số dòng gán agency nguồn/đích từ actor.</summary>
    public int SourceFromActor { get; init; }
    public int DestFromActor { get; init; }

    /// <summary>Số dòng có tỉnh không ánh xạ được.</summary>
    public int UnmappedProvinces { get; init; }

    public long ElapsedMs { get; init; }

    /// <summary>
    /// A null Mode is written as "orders"; otherwise the enum name is lowercased.
    /// </summary>
    public string Summary =>
        $"mode={Mode?.ToString().ToLowerInvariant() ?? "orders"};orders={Loaded};removed={Removed};batches={Batches};vat_fallback={VatFallback};"
        + $"agency_actor={SourceFromActor}/{DestFromActor};province_unmapped={UnmappedProvinces};"
        + $"no_created={SkippedNoCreatedTime};ms={ElapsedMs}";
}

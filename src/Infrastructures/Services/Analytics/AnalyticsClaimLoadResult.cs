namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Kết quả một lần nạp miền phiên phục vụ <c>customer-claim-resolution</c>.</summary>
public sealed class AnalyticsClaimLoadResult
{
    public long LoadRunId { get; init; }
    public AnalyticsShipmentLoadMode Mode { get; init; }
    public DateOnly From { get; init; }
    public DateOnly To { get; init; }
    public int Rows { get; init; }

    /// <summary>HeaderId không có bản ghi chủ trên phía nguồn.</summary>
    public int WithoutOrder { get; init; }

    /// <summary>HeaderId đã có đơn nhưng Fact.DeliveryOrder hiện chưa có — phân biệt với nguồn trống.</summary>
    public int OrderNotInFact { get; init; }
    public int Resolved { get; init; }
    public long ElapsedMs { get; init; }

    /// <summary>Chuỗi ổn định ghi vào Message của lần nạp.</summary>
    public string Summary =>
        $"mode={Mode.ToString().ToLowerInvariant()};{From:yyyy-MM-dd}..{To:yyyy-MM-dd};rows={Rows};no_order={WithoutOrder};"
        + $"order_not_in_fact={OrderNotInFact};resolved={Resolved};ms={ElapsedMs}";
}

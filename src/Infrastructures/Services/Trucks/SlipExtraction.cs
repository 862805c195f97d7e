namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Kết quả chép lại phiếu sửa chữa / hoá đơn. <see cref="MaintenanceSlipValidator"/> ép lại trước khi dùng.
/// </summary>
public sealed class SlipExtraction
{
    /// <summary>
    /// All members are required, but a deserialized raw result can still hold nulls. Clean guards
    /// each section with ?. before use.
    /// </summary>
    public required SlipDocument Document { get; init; }
    public required SlipGarage Garage { get; init; }
    public required SlipVehicle Vehicle { get; init; }
    /// <summary>
    /// Clean returns at most 100 lines, numbered from 1 in order.
    /// </summary>
    public required List<SlipLine> Lines { get; init; }
    public required SlipTotals Totals { get; init; }
    public required string Confidence { get; init; }
    public required List<string> Warnings { get; init; }
}

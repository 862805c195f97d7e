// Infrastructures — kiểu dữ liệu dùng chung cho sinh file template nhập liệu.
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

using Lada.Framework.Data.Domains.Network;

/// <summary>1 dòng phường để xuất ra file template.</summary>
public sealed record FranchiseTemplateWardRow(
    int ProvinceId,
    string ProvinceName,
    int WardId,
    string WardCode,
    string WardName,
    string WardType);

/// <summary>
/// Ngữ cảnh xuất Excel giá nhượng quyền: tên tỉnh + phiên bản giá + tổng hợp giá.
/// </summary>
public sealed class FranchisePriceExportContext
{
    /// <summary>
    /// Strings default to empty and Lines to an empty array so export code can read them without
    /// null checks.
    /// </summary>
    public string ProvinceName { get; init; } = string.Empty;
    public IReadOnlyList<Lada.Framework.Data.Domains.Network.FranchisePriceLine> Lines { get; init; } = Array.Empty<Lada.Framework.Data.Domains.Network.FranchisePriceLine>();
    public string VersionCode { get; init; } = string.Empty;
    /// <summary>
    /// EffectiveDate is a plain DateTime while ExportedAt carries an offset.
    /// </summary>
    public DateTime EffectiveDate { get; init; }
    public string ExportedBy { get; init; } = string.Empty;
    public DateTimeOffset ExportedAt { get; init; }
    /// <summary>
    /// Summary may be null, so exports must handle a context without computed totals.
    /// </summary>
    public Soldevel.BackEnd.Infrastructures.DTO.Items.Network.FranchisePriceSummary? Summary { get; init; }
}

using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Tra cứu phường Excel → ProvinceId / WardId.
/// </summary>
public sealed record FranchiseWardCatalogEntry(int WardId, int ProvinceId);

/// <summary>
/// Một dòng đã parse từ bảng giá 2025.
/// </summary>
public sealed record FranchisePriceParsedLine(
    int Row,
    int ProvinceId,
    int WardId,
    byte Tier,
    long FranchisePrice,
    long VolumeDeposit,
    int ExpectedVolume,
    decimal? PotentialScore,
    decimal? AreaKm2,
    long? Population,
    string? FormerUnits,
    string? Note);

/// <summary>
/// Metadata hiệu lực bảng giá 2025.
/// </summary>
public sealed record FranchisePriceParsedTerms(
    string VersionCode,
    DateTime EffectiveDate,
    long MinGuarantee,
    long MaxGuarantee,
    long GuaranteePerVehicle,
    int MinWardCount,
    decimal VatRate);

/// <summary>
/// Collects everything read from one price-list sheet, so row errors, parsed lines and terms can be
/// reported together instead of stopping at the first bad row.
/// </summary>
public sealed class FranchisePriceParseResult
{
    public List<FranchisePriceRowError> Errors { get; } = [];

    public List<FranchisePriceParsedLine> Lines { get; } = [];

    public FranchisePriceParsedTerms? Terms { get; set; }

    /// <summary>
    /// Valid only with no row errors and with terms set; an empty Lines list still counts as valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0 && Terms != null;
}

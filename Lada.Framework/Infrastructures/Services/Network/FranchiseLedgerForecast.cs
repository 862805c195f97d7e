using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Whether a forecast line is money the agency receives or pays.</summary>
public enum FranchiseLedgerDirection
{
    In = 0,
    Out = 1
}

/// <summary>One entry the ledger expects for an order: the agency, the entry code, the signed amount.</summary>
public sealed record FranchiseLedgerForecastLine(
    int AgencyId,
    FranchiseLedgerDirection Direction,
    string Code,
    decimal Amount,
    string? SourceOrderItemCode = null);

/// <summary>
/// The entries an order is expected to produce over its life, computed on the provisional fee
/// until the official fee is locked, with what could not be worked out.
/// </summary>
public sealed record FranchiseLedgerForecast(
    IReadOnlyList<FranchiseLedgerForecastLine> Lines,
    bool BasedOnProvisionalFee,
    IReadOnlyList<string> Issues);

/// <summary>Where the ledger reads internal prices from: the version in force for an agency on a day, or a version by id.</summary>
public interface IFranchiseLedgerPriceSource
{
    InternalPricePick? Effective(InternalPriceTableKind kind, int agencyId, DateTime date);
    InternalPricePick? Version(int versionId);
}

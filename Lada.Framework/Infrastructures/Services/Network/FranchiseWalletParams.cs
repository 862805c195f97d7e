using System.Globalization;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Settings of the ledger read from AppConfig: the COD fee (rate on the COD amount above a
/// threshold, and the seller office's share of it), the return leg as a share of the forward
/// cost, and a version label stamped on each computed line.
/// </summary>
public sealed record FranchiseWalletParams(
    decimal CodFeeRate,
    decimal CodFeeThreshold,
    decimal CodFeeAgencyShare,
    decimal ReturnLegRate,
    string ParamsVersion)
{
    public const decimal DefaultCodFeeRate = 0.005m;
    public const decimal DefaultCodFeeThreshold = 0m;
    public const decimal DefaultCodFeeAgencyShare = 0.5m;
    public const decimal DefaultReturnLegRate = 0.5m;
    public const string DefaultParamsVersion = "v1";

    public static readonly FranchiseWalletParams Default = new(
        DefaultCodFeeRate, DefaultCodFeeThreshold, DefaultCodFeeAgencyShare, DefaultReturnLegRate, DefaultParamsVersion);

    /// <summary>
    /// Reads each key through <paramref name="value"/>; a missing or unreadable value, or one out of
    /// range (a rate or share outside 0..1, a negative threshold), keeps its default.
    /// </summary>
    public static FranchiseWalletParams From(Func<string, string?> value)
    {
        decimal Read(string key, decimal fallback, decimal min, decimal max)
        {
            var raw = (value($"FranchiseWallet.{key}") ?? string.Empty).Trim().Replace(',', '.');
            return decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v >= min && v <= max
                ? v
                : fallback;
        }

        var version = (value("FranchiseWallet.ParamsVersion") ?? string.Empty).Trim();
        return new FranchiseWalletParams(
            Read("CodFeeRate", DefaultCodFeeRate, 0m, 1m),
            Read("CodFeeThreshold", DefaultCodFeeThreshold, 0m, decimal.MaxValue),
            Read("CodFeeAgencyShare", DefaultCodFeeAgencyShare, 0m, 1m),
            Read("ReturnLegRate", DefaultReturnLegRate, 0m, 1m),
            version.Length > 0 ? version : DefaultParamsVersion);
    }

    /// <summary>The COD fee of a COD amount: the rate on the amount once it passes the threshold, rounded to the dong.</summary>
    public decimal CodFeeOf(decimal collectAmount) =>
        collectAmount > 0 && collectAmount > CodFeeThreshold
            ? Math.Round(collectAmount * CodFeeRate, 0, MidpointRounding.AwayFromZero)
            : 0m;
}

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

/// <summary>
/// Keys of the app settings (AppConfig rows) the refuelling checks read.
/// </summary>
public static class AppConfigKeys
{
    /// <summary>Lowest fuel unit price a refill may report before it is flagged.</summary>
    public const string FuelRefillMinQuotaUnitPrice = "FuelRefill_MinQuotaUnitPrice";

    /// <summary>Highest fuel unit price a refill may report before it is flagged.</summary>
    public const string FuelRefillMaxQuotaUnitPrice = "FuelRefill_MaxQuotaUnitPrice";
}

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>What the portal assistant may know about one access code, as read from the database.</summary>
public sealed class FranchisePortalAiContext
{
    public int AccessCodeId { get; init; }
    public string CustomerName { get; init; } = string.Empty;
    public bool AccessCodeIsAlive { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public DateTimeOffset Now { get; init; }

    /// <summary>The saved background text of the assistant.</summary>
    public string Knowledge { get; init; } = string.Empty;
    public int MaxContextChars { get; init; }

    /// <summary>Active sections in portal order; locked ones carry no text.</summary>
    public List<FranchisePortalAiSectionSource> Sections { get; init; } = [];

    /// <summary>Price lines of the code's wards in the current price version; empty when none.</summary>
    public List<FranchisePortalAiPriceLine> PriceLines { get; init; } = [];
    public string? PackageText { get; init; }
}

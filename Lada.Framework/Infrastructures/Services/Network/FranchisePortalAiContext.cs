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

public sealed class FranchisePortalAiSectionSource
{
    public int SectionId { get; init; }
    public string Title { get; init; } = string.Empty;
    public bool IsUnlocked { get; init; }
    public bool IsDataSection { get; init; }
    public string Text { get; init; } = string.Empty;
}

public sealed record FranchisePortalAiPriceLine(string ProvinceName, string WardName, long FranchisePrice, long VolumeDeposit, int ExpectedVolume);

/// <summary>The system text sent to the model and what went into it.</summary>
public sealed class FranchisePortalAiPrompt
{
    public string System { get; init; } = string.Empty;
    public bool IncludesPrice { get; init; }
    public bool AccessCodeIsAlive { get; init; }
    public List<FranchisePortalAiSectionUse> Sections { get; init; } = [];
}

public sealed record FranchisePortalAiSectionUse(int SectionId, string Title, bool IsUnlocked, int Chars, bool Truncated);

/// <summary>Reads the context of one access code; null when the code does not exist.</summary>
public interface IFranchisePortalAiContextLoader
{
    Task<FranchisePortalAiContext?> LoadAsync(int accessCodeId, string knowledge, int maxContextChars,
        DateTimeOffset now, CancellationToken cancellationToken = default);
}

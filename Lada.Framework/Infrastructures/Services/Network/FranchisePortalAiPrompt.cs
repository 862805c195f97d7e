namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>The system text sent to the model and what went into it.</summary>
public sealed class FranchisePortalAiPrompt
{
    public string System { get; init; } = string.Empty;
    public bool IncludesPrice { get; init; }
    public bool AccessCodeIsAlive { get; init; }
    public List<FranchisePortalAiSectionUse> Sections { get; init; } = [];
}

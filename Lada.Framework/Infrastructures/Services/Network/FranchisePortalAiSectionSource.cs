/*
 * Carries one section for the context; the loader leaves Text empty for locked and data sections.
 */
namespace Lada.Framework.Infrastructures.Services.Network;

public sealed class FranchisePortalAiSectionSource
{
    public int SectionId { get; init; }
    public string Title { get; init; } = string.Empty;
    public bool IsUnlocked { get; init; }
    public bool IsDataSection { get; init; }
    public string Text { get; init; } = string.Empty;
}

/*
 * Records one section's id, title, lock state, character count and truncation flag.
 */
namespace Lada.Framework.Infrastructures.Services.Network;

public sealed record FranchisePortalAiSectionUse(int SectionId, string Title, bool IsUnlocked, int Chars, bool Truncated);

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Reads the context of one access code; null when the code does not exist.</summary>
public interface IFranchisePortalAiContextLoader
{
    Task<FranchisePortalAiContext?> LoadAsync(int accessCodeId, string knowledge, int maxContextChars,
        DateTimeOffset now, CancellationToken cancellationToken = default);
}

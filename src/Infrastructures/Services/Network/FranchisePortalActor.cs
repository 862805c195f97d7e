namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Positional record: equality compares UserId and UserName, and ToString prints both.
/// </summary>
public sealed record FranchisePortalActor(int UserId, string UserName);

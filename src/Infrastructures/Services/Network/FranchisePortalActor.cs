namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Positional record: equality compares UserId and UserName, and ToString prints both.
/// </summary>
public sealed record FranchisePortalActor(int UserId, string UserName)
{
    // History rows name the actor by these; a staff actor is its user.
    public int? ActorId => UserId;
    public string? DisplayName => UserName;
    public string? VariantCode { get; init; }
}

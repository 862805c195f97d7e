namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Resolved view of settlement access for a specific actor — combines role presence
/// (<see cref="FranchiseSettlementNavFlags"/>) with the actor's own agency identity.
/// </summary>
/// <remarks>
/// All navigation/template logic reads this record instead of re-querying memberships.
/// </remarks>
public sealed record FranchiseSettlementAccess(
    FranchiseSettlementNavFlags Flags,
    int OwnAgencyId,
    string OwnAgencyName,
    bool OwnAgencyIsFranchise)
{
    /// <summary>
    /// Own access needs a positive agency id that is a franchise, besides the role.
    /// </summary>
    public bool CanViewOwn => Flags.HasViewRole && OwnAgencyId > 0 && OwnAgencyIsFranchise;

    public bool CanConfirmOwn => Flags.HasConfirmRole && OwnAgencyId > 0 && OwnAgencyIsFranchise;

    /// <summary>
    /// A manager reaches any positive agency id; otherwise only the actor's own agency, and only
    /// when CanViewOwn holds. Zero or negative ids are always refused.
    /// </summary>
    public bool CanAccessAgency(int agencyId)
        => agencyId > 0 && (Flags.CanManage || (CanViewOwn && agencyId == OwnAgencyId));
}

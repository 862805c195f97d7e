
/*
 * Decides which agencies' internal prices a caller may reach: see-all callers reach any positive
 * agency id, others only their own franchise agency with a view role.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record InternalPriceActor(int UserId, string UserName);

public sealed record InternalPriceAccess(
    InternalPriceNavFlags Flags,
    int OwnAgencyId,
    string OwnAgencyName,
    bool OwnAgencyIsFranchise
)
{
    public bool CanSeeAll => Flags.CanSeeAll;
    public bool CanViewOwn => Flags.HasViewRole && OwnAgencyId > 0 && OwnAgencyIsFranchise;

    /// <summary>
    /// Ids of zero or below are refused even for see-all callers; a viewer of franchise agency 5
    /// passes for 5 but not 6.
    /// </summary>
    public bool CanAccessAgency(int agencyId) =>
        agencyId > 0 && (CanSeeAll || (CanViewOwn && agencyId == OwnAgencyId));
}

using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// How far a user's agency profile access reaches: none, their own agency or all agencies.
    /// </summary>
    public enum AgencyProfileScopeKind
    {
        None,
        Own,
        All,
    }

    /// <summary>How a scoped user may manage their own agency's profile.</summary>
    public enum AgencyManageOwnMode
    {
        /// <summary>
        /// Forbidden comes first, so a default value of the enum means no management right.
        /// </summary>
        Forbidden,
        Direct,
        Proposal,
        UploadPending,
    }
}

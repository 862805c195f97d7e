/*
 * Immutable request naming an order, a delivery agency and the operator who issued it.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed record FranchiseOutboundRequest(
        int OrderId,
        int DeliveryAgencyId,
        int OperatorUserId,
        string OperatorUserName,
        int OperatorAgencyId);
}

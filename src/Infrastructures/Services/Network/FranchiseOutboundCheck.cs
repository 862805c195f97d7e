/*
 * Immutable per-order outbound check result holding the required, available and missing amounts.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public sealed record FranchiseOutboundCheck(
    int OrderId,
    bool Ok,
    bool WouldBlock,
    decimal Required,
    decimal Available,
    decimal Missing,
    string? Reason)
{
    /// <summary>
    /// Passing result: Ok, not blocking, all amounts zero and no Reason.
    /// </summary>
    public static FranchiseOutboundCheck Pass(int orderId)
        => new(orderId, true, false, 0m, 0m, 0m, null);
}

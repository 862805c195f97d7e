/*
 * Pairs an optional error with an optional amount; NotApplicable leaves both null.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed record FranchisePickupCollect(string Error, decimal? Amount)
    {
        public static readonly FranchisePickupCollect NotApplicable = new(null, null);
    }
}

/*
 * Immutable result of a ledger run: five counters set by position, plus a sender payout set by
 * initializer.
 */
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed record FranchiseLedgerRunResult(
        int OrderCount,
        int InsertedCount,
        int ChangedCount,
        int IssueCount,
        int ErrorCount)
    {
        public FranchiseSenderPayout SenderPayout { get; init; }
    }
}

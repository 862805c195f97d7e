namespace Lada.Framework.Data.Domains.Network;

/// <summary>Which open issues a sync of a given kind may close.</summary>
public static class FranchiseLedgerIssueKinds
{
    /// <summary>
    /// A full replay of the order (no kind) closes the issues it raises itself: its own, rule and
    /// fee-lock findings, would-block notes and technical errors a later clean run has cleared.
    /// Fee differences and missing holds wait for the accountant; any other kind closes only its own.
    /// </summary>
    public static IReadOnlySet<FranchiseLedgerIssueKind> ResolvedBy(FranchiseLedgerIssueKind kind) =>
        kind == default
            ? new HashSet<FranchiseLedgerIssueKind>
            {
                default, FranchiseLedgerIssueKind.ChotCuoc, FranchiseLedgerIssueKind.Law,
                FranchiseLedgerIssueKind.WillBlock, FranchiseLedgerIssueKind.ServiceError
            }
            : new HashSet<FranchiseLedgerIssueKind> { kind };
}

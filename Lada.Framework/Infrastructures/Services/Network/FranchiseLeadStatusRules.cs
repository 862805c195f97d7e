using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Thứ tự hiển thị trạng thái đăng ký và những chuyển trạng thái được đổi bằng tay.</summary>
public static class FranchiseLeadStatusRules
{
    /// <summary>Lifecycle order: new → appointment → code issued → converted, then the closed ones.</summary>
    public static readonly IReadOnlyList<FranchiseLeadStatus> DisplayOrder =
    [
        FranchiseLeadStatus.New,
        FranchiseLeadStatus.Consulting,
        FranchiseLeadStatus.AccessCodeIssued,
        FranchiseLeadStatus.Converted,
        FranchiseLeadStatus.Lost,
        FranchiseLeadStatus.Revoked
    ];

    /// <summary>
    /// Statuses a user may not set by hand from <paramref name="from"/>: AccessCodeIssued is set
    /// only by issuing a code, and nothing goes back to New once the lead has moved on.
    /// </summary>
    public static IReadOnlyList<FranchiseLeadStatus> BlockedManualTargets(FranchiseLeadStatus from)
    {
        var blocked = new List<FranchiseLeadStatus> { FranchiseLeadStatus.AccessCodeIssued };
        if (from != FranchiseLeadStatus.New) blocked.Add(FranchiseLeadStatus.New);
        return blocked;
    }

    public static bool AllowsManualChange(FranchiseLeadStatus from, FranchiseLeadStatus to) =>
        from == to || !BlockedManualTargets(from).Contains(to);
}

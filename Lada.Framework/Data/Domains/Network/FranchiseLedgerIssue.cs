using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Vấn đề sổ cái của một đơn mà lần chạy sổ phát hiện (lệch cước, thiếu tạm giữ ...). Gặp lại thì
/// tăng SeenCount và cập nhật LastSeenAt; xử lý xong thì IsResolved.
/// </summary>
public class FranchiseLedgerIssue : BaseEntityWithKey<int>
{
    public int OrderId { get; set; }
    public string? OrderCode { get; set; }
    public int? AgencyId { get; set; }
    public FranchiseLedgerIssueKind IssueKind { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTimeOffset LastSeenAt { get; set; }
    public int SeenCount { get; set; }
    public bool IsResolved { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public string? ResolvedByUserName { get; set; }
}

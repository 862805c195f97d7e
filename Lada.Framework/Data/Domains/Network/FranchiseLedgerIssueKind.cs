using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Loại vấn đề sổ cái cần xử lý.</summary>
public enum FranchiseLedgerIssueKind
{
    [Description("Chốt cước")]
    ChotCuoc = 1,
    [Description("Lệch cước chính thức")]
    OfficialFeeDiff = 2,
    [Description("Thiếu tạm giữ")]
    HoldMissing = 3,
    [Description("Sai bất biến")]
    Invariant = 4,
    [Description("Sai quy tắc")]
    Law = 5,
    [Description("Lỗi dịch vụ")]
    ServiceError = 6,
    [Description("Sẽ chặn xuất")]
    WillBlock = 7,

    /// <summary>Other name of Invariant.</summary>
    InvariantBroken = Invariant,

    /// <summary>A technical issue is a service error.</summary>
    Technical = ServiceError
}

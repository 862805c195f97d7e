using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Một dòng lịch sử của đăng ký nhượng quyền: đổi trạng thái, ghi chú, sửa thông tin, giao PIC.
/// </summary>
public class FranchiseLeadHistory : BaseEntityWithKey<int>
{
    public int FranchiseLeadId { get; set; }
    public FranchiseLeadHistoryAction Action { get; set; }
    public FranchiseLeadStatus? OldStatus { get; set; }
    public FranchiseLeadStatus? NewStatus { get; set; }

    /// <summary>Changed fields, one line each ("label: old → new").</summary>
    public string? Changes { get; set; }
    public string? Note { get; set; }

    // Names the access-code store writes with; they read and write the columns above.
    [NotMapped]
    public FranchiseLeadStatus? Status { get => NewStatus; set => NewStatus = value; }

    [NotMapped]
    public string? Change { get => Changes; set => Changes = value; }

    [NotMapped]
    public DateTimeOffset CreatedAt { get => CreatedTime.GetValueOrDefault(); set => CreatedTime = value; }

    [NotMapped]
    public string? CreatedOnBehalfOf { get => CreatedByUserName; set => CreatedByUserName = value; }
}

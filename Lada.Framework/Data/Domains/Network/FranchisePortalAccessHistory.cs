using System.ComponentModel.DataAnnotations.Schema;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Lịch sử thao tác trên một mã truy cập (tạo, gia hạn, mở/khoá mục, thu hồi ...).</summary>
public class FranchisePortalAccessHistory : BaseEntityWithKey<int>
{
    public int AccessCodeId { get; set; }
    public FranchisePortalAccessHistoryAction Action { get; set; }

    /// <summary>Lines of the change, one a line.</summary>
    public string? Detail { get; set; }

    public int? ActorId { get; set; }
    public string? ActorDisplayName { get; set; }
    public string? VariantCode { get; set; }

    // Names other writers use for the same columns.
    [NotMapped]
    public int FranchisePortalAccessCodeId { get => AccessCodeId; set => AccessCodeId = value; }

    [NotMapped]
    public string? DetailJson { get => Detail; set => Detail = value; }

    [NotMapped]
    public int PerformedByUserId { get => CreatedBy; set => CreatedBy = value; }

    [NotMapped]
    public string? PerformedByUserName { get => CreatedByUserName; set => CreatedByUserName = value; }

    [NotMapped]
    public DateTimeOffset PerformedAt { get => CreatedTime.GetValueOrDefault(); set => CreatedTime = value; }

    [NotMapped]
    public DateTimeOffset TransactionDate { get => CreatedTime.GetValueOrDefault(); set => CreatedTime = value; }
}

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

/// <summary>
/// Request to generate settlements for one period, and for one agency or all reviewed agencies.
/// </summary>
public class FranchiseSettlementGenerateModel
{
    /// <summary>
    /// Period key of the settlement run; null falls back to the period before the current one.
    /// </summary>
    public int? Period { get; set; }      // null = kỳ trước kỳ hiện tại

    /// <summary>Chỉ chốt đối soát cho 1 đại lý. null = tất cả đại lý được rà soát.</summary>
    public int? AgencyId { get; set; }
}

/// <summary>
/// Invoice numbers for the two directions of a settlement; either may be null.
/// </summary>
public class FranchiseSettlementInvoiceModel
{
    public string? InvoiceNoFenlelixToAgency { get; set; }
    public string? InvoiceNoAgencyToFenlelix { get; set; }
}

/// <summary>
/// Settlement note edit, guarded by the record's last update time.
/// </summary>
public class FranchiseSettlementNoteModel
{
    public string? Note { get; set; }
    /// <summary>Optimistic concurrency: updatedTime của bản ghi client đang thấy</summary>
    public DateTimeOffset? ExpectedUpdatedTime { get; set; }
}

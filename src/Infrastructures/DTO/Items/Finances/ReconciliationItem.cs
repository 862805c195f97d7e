using System;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// COD reconciliation batch for one customer over FromDate..ToDate.
/// </summary>
public class ReconciliationItem : BaseItem<int>
{
    public string Code { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    public DateTimeOffset? TransferDate { get; set; }
    public decimal TotalCodAmount { get; set; }
    public decimal TotalFeeAmount { get; set; }
    /// <summary>
    /// Stored, not derived from TotalCodAmount and TotalFeeAmount here. For example, COD 1,000,000
    /// with fees 50,000 would be expected to give 950,000, but the item itself does not enforce
    /// that.
    /// </summary>
    public decimal NetAmount { get; set; }
    public int OrderCount { get; set; }
    public ReconciliationStatus Status { get; set; }
    public string StatusStr => Status.GetDescription();
    public string VatCompanyName { get; set; } = string.Empty;
    public ReconciliationType Type { get; set; }
    public string TypeStr => Type.GetDescription();
    public int? VatInfoId { get; set; }
    public string CreatedByUsername { get; set; } = string.Empty;
    public string ApprovedByUsername { get; set; } = string.Empty;
    public string TransferredByUsername { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// The state rules are computed here. Editing and confirming are allowed only while the batch
    /// is Pending, transfer only once it is Confirmed, and cancelling in either of those two
    /// states. Any other status blocks every action.
    /// </summary>
    public bool CanEdit => Status == ReconciliationStatus.Pending;
    public bool CanConfirm => Status == ReconciliationStatus.Pending;
    public bool CanTransfer => Status == ReconciliationStatus.Confirmed;
    public bool CanCancel => Status == ReconciliationStatus.Pending || Status == ReconciliationStatus.Confirmed;

    /// <summary>
    /// Có quyền xác nhận chứng từ hay không
    /// </summary>
    public bool HasConfirmPermission { get; set; }

    /// <summary>
    /// Có quyền chuyển khoản hay không
    /// </summary>
    public bool HasTransferPermission { get; set; }

    /// <summary>
    /// Có thể xác nhận (kết hợp cả trạng thái và quyền)
    /// </summary>
    public bool CanConfirmWithPermission => CanConfirm && HasConfirmPermission;

    /// <summary>
    /// Có thể chuyển khoản (kết hợp cả trạng thái và quyền)
    /// </summary>
    public bool CanTransferWithPermission => CanTransfer && HasTransferPermission;
}

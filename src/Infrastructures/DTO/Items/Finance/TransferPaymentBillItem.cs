/*
 * Summary row for one transfer payment bill: who it is for, the covered date range, the total, and
 * the workflow state. StatusName and PriorityName are derived on every read from the enum values
 * through EnumHelper.GetDescription, so only Status and Priority need setting. The Can* flags and
 * the company bank fields are filled by the producer for display.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

public class TransferPaymentBillItem : BaseItem<int>
{
    public string Code { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    /// <summary>
    /// FromDate and ToDate are non-nullable, so an unset range reads as default(DateTimeOffset)
    /// rather than null.
    /// </summary>
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    public decimal TotalAmount { get; set; }
    public string TotalAmountFormatted => CurrencyHelper.FormatCurrency(TotalAmount);
    public int OrderCount { get; set; }
    public TransferPaymentBillStatus Status { get; set; }
    /// <summary>
    /// Because this is computed from Status on each read, setting Status alone keeps the label in
    /// step.
    /// </summary>
    public string StatusName => EnumHelper.GetDescription(Status);
    public TransferPaymentBillPriority Priority { get; set; }
    public string PriorityName => EnumHelper.GetDescription(Priority);
    public DateTimeOffset CreatedTime { get; set; }
    public string CreatedByUserName { get; set; } = string.Empty;
    /// <summary>
    /// ApprovedBy is null until approval. ApprovedByUsername still defaults to an empty string in
    /// that case, so a null check belongs on ApprovedBy or ApprovedDate.
    /// </summary>
    public int? ApprovedBy { get; set; }
    public string ApprovedByUsername { get; set; } = string.Empty;
    public DateTimeOffset? ApprovedDate { get; set; }
    public string Note { get; set; } = string.Empty;
    public string TransferInfo { get; set; } = string.Empty;

    /// <summary>
    /// These are permission flags only. This type applies no rule linking them to Status.
    /// </summary>
    public bool CanEdit { get; set; }
    public bool CanCancel { get; set; }
    public bool CanApprove { get; set; }
    public string CompanyBankAccountNumber { get; set; } = string.Empty;
    public string CompanyBankAccountHolderName { get; set; } = string.Empty;
    public string CompanyBankName { get; set; } = string.Empty;
}

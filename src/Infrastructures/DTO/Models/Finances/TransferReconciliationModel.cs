/*
 * Carries a transfer record for one reconciliation, with method, capped note and extra info, and
 * flags that default to true for creating a transaction and sending a notification.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class TransferReconciliationModel
{
    [Required(ErrorMessage = "Vui lòng chọn đối soát")]
    public int ReconciliationId { get; set; }

    public int TransferredBy { get; set; }

    public TransferMethod TransferMethod { get; set; } = TransferMethod.BankTransfer;

    [MaxLength(1024, ErrorMessage = "Ghi chú không được vượt quá 1024 ký tự")]
    public string Note { get; set; } = string.Empty;

    [MaxLength(2048, ErrorMessage = "Thông tin bổ sung không được vượt quá 2048 ký tự")]
    public string AdditionalInfo { get; set; } = string.Empty;
    public bool CreateTransaction { get; set; } = true;
    public bool SendNotification { get; set; } = true;

    public string TransferredByUsername { get; set; } = string.Empty;

    /// <summary>
    /// Checks only ReconciliationId. The unbound value 0 yields one message; any positive id yields
    /// an empty list.
    /// </summary>
    public List<string> Validate()
    {
        var errors = new List<string>();

        if (ReconciliationId <= 0)
        {
            errors.Add("Vui lòng chọn đối soát");
        }
        return errors;
    }
}

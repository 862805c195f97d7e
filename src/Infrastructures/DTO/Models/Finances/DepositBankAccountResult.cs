namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// The bank account a driver transfers collected money to, with the amount and transfer note the
/// payment QR code carries.
/// </summary>
public class DepositBankAccountResult
{
    public int BankAccountId { get; set; }
    public string BankCode { get; set; } = "";
    public string BankName { get; set; } = "";
    public string AccountNumber { get; set; } = "";
    public string AccountName { get; set; } = "";
    public decimal? Amount { get; set; }
    public string? AddInfo { get; set; }
    public string? QrCodeUrl { get; set; }
}

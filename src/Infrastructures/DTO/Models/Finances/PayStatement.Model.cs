/*
 * Request recording a payment against a statement identified by Id: amount paid, payment date,
 * notes and the updating user.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class PayStatementModel
{
    public int Id { get; set; }
    public decimal PaidAmount { get; set; }
    public DateTimeOffset PaymentDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

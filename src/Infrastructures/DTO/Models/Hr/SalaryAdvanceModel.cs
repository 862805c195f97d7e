/*
 * Two request shapes with identical fields, one for a salary advance and one for a refund, each
 * holding a user, amount and note.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class CreateSalaryAdvanceModel
{
    public int UserId { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; } = string.Empty;
}

public class CreateRefundModel
{
    public int UserId { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; } = string.Empty;
}

/*
 * One status change entry for an expense, keyed by ExpenseId, with optional reason and note.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class ExpenseHistoryModel
{
    public Guid ExpenseId { get; set; }
    public ExpenseStatus Status { get; set; }
    public string? Reason { get; set; }
    public string? Note { get; set; }
}

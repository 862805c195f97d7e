/*
 * Status change entry for an income, keyed by IncomeId, with optional reason and note, built on
 * BaseModel<int>.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class IncomeHistoryModel : BaseModel<int>
{
    public Guid IncomeId { get; set; }
    public IncomeStatus Status { get; set; }
    public string? Reason { get; set; }
    public string? Note { get; set; }
}

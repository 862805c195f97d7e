/*
 * Records one status change of an expense; OldStatus is nullable, so the first entry can have no
 * previous status.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A status change of an expense.
/// </summary>
public class ExpenseHistory : BaseEntityWithKey<int>
{
    public Guid ExpenseId { get; set; }
    public ExpenseStatus? OldStatus { get; set; }
    public ExpenseStatus NewStatus { get; set; }
    public string? Note { get; set; }
    public string? Reason { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A category of expenses; ApprovedBy is the user who approves expenses of the category.
/// </summary>
public class ExpenseCategory : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public int? ParentId { get; set; }
    public int DisplayOrder { get; set; }
    public int ApprovedBy { get; set; }
    public string? Description { get; set; }
    public string? AccountCode { get; set; }
    public ExpenseCategory Parent { get; set; }
}

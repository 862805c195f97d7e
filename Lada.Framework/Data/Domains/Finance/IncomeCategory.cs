using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A category of incomes; ApprovedBy is the user who approves incomes of the category.
/// </summary>
public class IncomeCategory : BaseEntityWithKey<int>
{
    public string Name { get; set; }
    public int? ParentId { get; set; }
    public int DisplayOrder { get; set; }
    public int ApprovedBy { get; set; }
    public string? Description { get; set; }
    public IncomeCategory Parent { get; set; }
}

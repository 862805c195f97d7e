/*
 * Account of the chart of accounts, on BaseItem<int>, that forms a tree: each item holds its
 * sub-accounts in Children and names its parent through ParentCode and ParentName.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// An account of the chart of accounts, with its sub-accounts.
/// </summary>
public class ChartOfAccountItem : BaseItem<int>
{
    public string Code { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public int Level { get; set; }
    public string? ParentCode { get; set; }
    public string? ParentName { get; set; }
    public int Type { get; set; }
    public int Category { get; set; }
    public string CategoryName { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Starts empty, so a leaf account has an empty list, never null.
    /// </summary>
    public List<ChartOfAccountItem> Children { get; set; } = new();
}

using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Trả về danh sách phân loại chi
/// </summary>
public class ExpenseCategoryResult : BaseResult
{
    /// <summary>
    /// One page of items. TotalRecord is the full count, which can exceed Items.Count.
    /// </summary>
    public List<ExpenseCategoryItem> Items { get; set; } = [];
    public int TotalRecord { get; set; }
}

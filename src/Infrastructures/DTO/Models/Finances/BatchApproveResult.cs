using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Outcome of approving several expenses at once.
/// </summary>
public class BatchApproveResult : BaseResult
{
    public int SuccessCount { get; set; }
    public int FailedCount { get; set; }
    public List<BatchApproveFailedItem> FailedItems { get; set; } = new();
}

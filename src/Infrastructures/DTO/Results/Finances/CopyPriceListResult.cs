using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

/// <summary>
/// Outcome of copying a price list to another scope.
/// </summary>
public class CopyPriceListResult : BaseResult
{
    public int CreatedCount { get; set; }
    public int OverwrittenCount { get; set; }
    public int SkippedCount { get; set; }
    public List<string> Warnings { get; set; } = new();
}

using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;

/// <summary>
/// Kết quả query danh sách thẻ xe
/// </summary>
public class FuelCardResult : BaseResult
{
    /// <summary>
    /// Starts empty, never null, so callers can enumerate it without a null check.
    /// </summary>
    public List<FuelCardItem> Items { get; set; } = [];
}

using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Kết quả tạo mới ngân hàng
/// </summary>
public class BankResult : BaseResult
{
    /// <summary>
    /// Key of the bank record that was just created.
    /// </summary>
    public int Key { get; set; }
}

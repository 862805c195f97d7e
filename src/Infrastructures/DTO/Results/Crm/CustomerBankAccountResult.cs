using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

/// <summary>
/// Kết quả tạo tài khoản ngân hàng khách hàng
/// </summary>
public class CustomerBankAccountResult : BaseResult
{
    /// <summary>
    /// Dữ liệu tài khoản ngân hàng khách hàng đã tạo
    /// </summary>
    public CustomerBankAccountItem? Data { get; set; }
}

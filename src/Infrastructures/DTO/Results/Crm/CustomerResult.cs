using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

/// <summary>
/// Kết quả tạo khách hàng
/// </summary>
public class CustomerResult : BaseResult
{
    /// <summary>
    /// Key of the created customer.
    /// </summary>
    public int Id { get; set; }
}

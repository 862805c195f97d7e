using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Email;

/// <summary>
/// Kết quả thao tác với tài khoản email
/// </summary>
public class EmailAccountResult : BaseResult
{
    /// <summary>
    /// ID của tài khoản email
    /// </summary>
    public int Id { get; set; }
}

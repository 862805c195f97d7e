using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

/// <summary>
/// Kết quả tạo cuộc gọi
/// </summary>
public class CallLogResult : BaseResult
{
    /// <summary>
    /// Key of the created call log.
    /// </summary>
    public int Id { get; set; }
}

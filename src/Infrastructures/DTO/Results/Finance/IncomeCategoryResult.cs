using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

/// <summary>
/// Kết quả query danh sách nhóm phí thu
/// </summary>
public class IncomeCategoryResult : BaseResult
{
    /// <summary>
    /// Starts out as success, so a failure must be set explicitly.
    /// </summary>
    public IncomeCategoryResult()
    {
        Result = Result.Success;
    }
}

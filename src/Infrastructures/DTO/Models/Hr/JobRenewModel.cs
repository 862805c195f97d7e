using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

/// <summary>
/// Gia hạn tin tuyển dụng: khoảng ngày đăng mới.
/// </summary>
public class JobRenewModel : BaseModel<int>
{
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate { get; set; }
}

using Lada.Framework.DTO;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

/// <summary>
/// Marks a pickup done at AgencyId, with optional photos.
/// </summary>
public class DriverAppPickupModel : BaseModel<int>
{
    public int AgencyId { get; set; }

    public List<IFormFile>? MediaList { get; set; }

    // Số tiền đã thu tại điểm lấy hàng (có thể không có)
    public decimal? CollectedAmount { get; set; }
}

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model đổi trạng thái hàng loạt chiến dịch (chỉ Đang chạy hoặc Tạm dừng).
    /// </summary>
    public class AdsBulkStatusModel
    {
        public List<Guid> Ids { get; set; } = new();
        public AdsEntityStatus Status { get; set; }
    }
}

using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Danh mục hạng mục bảo dưỡng.
/// </summary>
public class TruckMaintAttribute : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    /// <summary>Hạng mục còn dùng (a new one is); danh sách phân trang chỉ lấy hạng mục đang bật.</summary>
    public bool IsEnabled { get; set; } = true;
}

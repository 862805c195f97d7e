using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    /// <summary>
    /// Một trang tuyến (trang dịch vụ) cho ô chọn tuyến của hồ sơ bưu cục.
    /// </summary>
    public class AgencyRoutePageOption
    {
        /// <summary>Id of the service page (product).</summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public string? RouteFromCity { get; set; }
        public string? RouteToCity { get; set; }
    }

    /// <summary>
    /// Bưu cục chưa có hồ sơ, kèm tên hiển thị gợi ý để tạo hồ sơ.
    /// </summary>
    public class AgencyWithoutProfileOption
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public AgencyType AgencyType { get; set; }
        public string SuggestedDisplayName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Một dòng trước/sau của đề xuất thay đổi; Changed is false when both sides read the same.
    /// </summary>
    public class AgencyChangeRequestChange
    {
        public string Field { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string? Before { get; set; }
        public string? After { get; set; }
        public bool Changed { get; set; }
    }

    /// <summary>
    /// Kết quả áp ngoại lệ giờ hàng loạt cho một bưu cục: số ngày thêm, sửa, gỡ.
    /// </summary>
    public class AgencyBulkExceptionRow
    {
        public int AgencyId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public int VersionNo { get; set; }
        public int Added { get; set; }
        public int Updated { get; set; }
        public int Removed { get; set; }
        public bool Changed { get; set; }
    }
}

using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Nhóm trường của hồ sơ bưu cục: đơn vị của quyền sửa và của đề xuất thay đổi.</summary>
public enum AgencyFieldGroup
{
    [Description("Tên và nhận diện")]
    Identity = 1,
    [Description("Thông tin lõi")]
    IdentityCore = 2,
    [Description("Pháp lý")]
    IdentityLegal = 3,
    [Description("Trạng thái")]
    Status = 4,
    [Description("Liên hệ")]
    Contact = 5,
    [Description("Số điện thoại")]
    Phone = 6,
    [Description("Toạ độ")]
    Coordinate = 7,
    [Description("Bản đồ")]
    Map = 8,
    [Description("Vị trí")]
    Location = 9,
    [Description("Địa lý")]
    Geo = 10,
    [Description("Nội dung giới thiệu")]
    Content = 11,
    [Description("SEO")]
    Seo = 12,
    [Description("Cài đặt trang")]
    PageSettings = 13,
    [Description("Hình ảnh")]
    Media = 14,
    [Description("Giờ mở cửa")]
    Hours = 15,
    [Description("Tuyến")]
    Routes = 16,
    [Description("Giờ mở cửa và tuyến")]
    HoursAndRoutes = 17,
    [Description("Nhân sự")]
    Staff = 18,
    [Description("Vùng phục vụ")]
    Area = 19,
    [Description("Khu vực phục vụ")]
    ServiceArea = 20,
    [Description("Ghi chú vùng phục vụ")]
    ServiceAreaNote = 21,
    [Description("Hàng nhận gửi")]
    Goods = 22,
    [Description("Sản phẩm")]
    Products = 23,
    [Description("Năng lực")]
    Capability = 24,
    [Description("Quan hệ bưu cục")]
    Relationship = 25,
    [Description("Ảnh hồ sơ")]
    AgencyProfile_Media = 26,

    /// <summary>Short name of Coordinate.</summary>
    Coord = Coordinate
}

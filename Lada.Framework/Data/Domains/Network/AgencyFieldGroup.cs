using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Nhóm trường của hồ sơ bưu cục: đơn vị của quyền sửa và của đề xuất thay đổi.</summary>
public enum AgencyFieldGroup
{
    [Description("Thông tin lõi")]
    IdentityCore = 2,
    [Description("Pháp lý")]
    IdentityLegal = 3,
    [Description("Trạng thái")]
    Status = 4,
    [Description("Liên hệ")]
    Contact = 5,
    [Description("Vị trí")]
    Location = 9,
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
    [Description("Khu vực phục vụ")]
    ServiceArea = 20,
    [Description("Năng lực")]
    Capability = 24,
    [Description("Quan hệ bưu cục")]
    Relationship = 25,

    // The pieces of the profile service name some groups differently; each name below is the
    // group the field policy rules on, so a proposal, its check and its write touch one group
    // (labels repeat the group's, whichever name an enum lookup returns).
    [Description("Thông tin lõi")]
    Identity = IdentityCore,
    [Description("Liên hệ")]
    Phone = Contact,
    [Description("Vị trí")]
    Coordinate = Location,
    [Description("Vị trí")]
    Coord = Location,
    [Description("Vị trí")]
    Map = Location,
    [Description("Vị trí")]
    Geo = Location,
    [Description("Khu vực phục vụ")]
    Area = ServiceArea,
    [Description("Khu vực phục vụ")]
    ServiceAreaNote = ServiceArea,
    [Description("Năng lực")]
    Goods = Capability,
    [Description("Tuyến")]
    Products = Routes,
    [Description("Hình ảnh")]
    AgencyProfile_Media = Media
}

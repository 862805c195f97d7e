using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Categories;

/// <summary>
/// Kind of an agency (the Agency table's AgencyType column). Branch is 3 (the return-agency
/// query passes 3 for it), franchise offices are 2 and embassies 4; the two are the linkable
/// agency types. The code names some kinds more than one way, so those names are aliases of one value.
/// </summary>
public enum AgencyType
{
    [Description("Bưu cục giao nhận")]
    PickUpAndDelivery = 1,
    [Description("Bưu cục nhượng quyền")]
    Franchise = 2,
    [Description("Chi nhánh")]
    Branch = 3,
    [Description("Lãnh sự")]
    EMBASSY = 4,
    [Description("Cộng tác viên")]
    Collaborator = 5,
    [Description("Phòng ban")]
    Department = 6,
    [Description("Ban kinh doanh")]
    BanKinhDoanh = 7,
    [Description("Khu vực")]
    RegionalAgency = 8,
    [Description("Tổng đại lý")]
    General = 9,
    [Description("Công ty")]
    LadaCompany = 10,
    [Description("Cấp quốc gia (cũ)")]
    LadaHistoricalNational = 11,
    [Description("Cấp vùng (cũ)")]
    LadaHistoricalRegional = 12,
    [Description("Cấp tỉnh (cũ)")]
    LadaHistoricalProvincial = 13,
    [Description("Tuyến")]
    Tun = 14,
    [Description("Điểm phụ")]
    SubSite = 15,

    Owned = Branch,
    LadaBranch = Branch,
    LadaAgency = Branch,
    FranchiseAgency = Franchise,
    FranchiseBranch = Franchise,
    FranchisePostOffice = Franchise,
    PostOffice = Franchise,
    Postoffice = Franchise,
    Partner = Franchise,
    NhanQuyen = Franchise,
    ThuongNhuong = Franchise,
    KyGuiNhuongQuyen = Franchise,
    Kinhdoanh = BanKinhDoanh,
    TM = RegionalAgency,
    Region = RegionalAgency,
    DistributionRegion = RegionalAgency,
    Companycontrol = Branch,
    Agency = Franchise,
    ДилерскийЦентр = Franchise,
}

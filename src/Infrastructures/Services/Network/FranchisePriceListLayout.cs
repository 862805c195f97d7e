namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Cột của bảng giá nhượng quyền in cho khách, theo thứ tự in; file Excel xuất ra ghi giá trị
/// theo đúng thứ tự này (STT, phường/xã, loại, gồm đơn vị cũ, giá, cọc).
/// </summary>
public static class FranchisePriceListLayout
{
    public static readonly string[] Columns =
    [
        "STT",
        "Phường/Xã",
        "Loại",
        "Gồm đơn vị cũ",
        "Giá nhượng quyền (gồm VAT)",
        "Cọc theo sản lượng"
    ];
}

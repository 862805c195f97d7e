namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Danh mục của form đăng ký nhượng quyền: tỉnh/thành (34 đơn vị sau sắp xếp 2025), tình trạng
/// kinh doanh, mã đăng ký và chuẩn hoá số điện thoại.
/// </summary>
public static class FranchiseLeadOptions
{
    public sealed record ProvinceOption(string Code, string Name);

    public static readonly IReadOnlyList<ProvinceOption> Provinces =
    [
        new("01", "Hà Nội"),
        new("79", "TP. Hồ Chí Minh"),
        new("31", "Hải Phòng"),
        new("48", "Đà Nẵng"),
        new("46", "Huế"),
        new("92", "Cần Thơ"),
        new("04", "Cao Bằng"),
        new("08", "Tuyên Quang"),
        new("11", "Điện Biên"),
        new("12", "Lai Châu"),
        new("14", "Sơn La"),
        new("15", "Lào Cai"),
        new("19", "Thái Nguyên"),
        new("20", "Lạng Sơn"),
        new("22", "Quảng Ninh"),
        new("24", "Bắc Ninh"),
        new("25", "Phú Thọ"),
        new("33", "Hưng Yên"),
        new("37", "Ninh Bình"),
        new("38", "Thanh Hóa"),
        new("40", "Nghệ An"),
        new("42", "Hà Tĩnh"),
        new("44", "Quảng Trị"),
        new("51", "Quảng Ngãi"),
        new("52", "Gia Lai"),
        new("56", "Khánh Hòa"),
        new("66", "Đắk Lắk"),
        new("68", "Lâm Đồng"),
        new("75", "Đồng Nai"),
        new("80", "Tây Ninh"),
        new("82", "Đồng Tháp"),
        new("86", "Vĩnh Long"),
        new("91", "An Giang"),
        new("96", "Cà Mau")
    ];

    /// <summary>Tình trạng kinh doanh hiện tại của người đăng ký: mã → nhãn.</summary>
    public static readonly IReadOnlyDictionary<string, string> BusinessStatuses = new Dictionary<string, string>
    {
        ["chua-kinh-doanh"] = "Chưa kinh doanh",
        ["ca-nhan"] = "Kinh doanh cá nhân",
        ["ho-kinh-doanh"] = "Hộ kinh doanh",
        ["doanh-nghiep"] = "Doanh nghiệp",
        ["buu-cuc-khac"] = "Đang làm bưu cục hãng khác"
    };

    /// <summary>Nhãn của mã tình trạng kinh doanh; null khi trống hoặc không có trong danh mục.</summary>
    public static string? BusinessStatusLabel(string? code) =>
        code != null && BusinessStatuses.TryGetValue(code, out var label) ? label : null;

    /// <summary>Mã đăng ký hiển thị: NQ + id đủ 6 chữ số, ví dụ 42 → NQ000042.</summary>
    public static string FormatRegistrationCode(int id) => "NQ" + id.ToString("D6");

    /// <summary>
    /// Keeps the digits only and turns the +84/84 country prefix into a leading 0
    /// ("+84 912 345 678" → "0912345678"); null when nothing is left.
    /// </summary>
    public static string? NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        if (digits.StartsWith("84") && digits.Length >= 11) digits = "0" + digits[2..];
        return digits;
    }
}

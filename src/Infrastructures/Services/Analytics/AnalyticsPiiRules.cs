using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// PII rules cho schema analytics — cột/khoá/regex riêng.
/// </summary>
public static class AnalyticsPiiRules
{
    /// <summary>Chiều dài chuỗi tối đa cho cột mã/label EF (kiểm soát schema analytics).</summary>
    public const int MaxStringLength = 200;

    /// <summary>Cột cấm tuyệt đối (so khớp chính xác, case-insensitive).</summary>
    public static readonly IReadOnlySet<string> ForbiddenColumnNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Name", "FullName", "UserName", "Note", "Notes", "Email", "TaxCode",
            "CompanyName", "AccountNumber", "AccountHolderName", "ContactName",
            "ContactPhone", "ZaloContact", "FacebookContact", "DateOfBirth", "Lat",
            "Long", "Latitude", "Longitude", "LicensePlate", "Address", "Address1",
            "Address2", "Phone", "PhoneNumber", "IdentityNumber", "CitizenId",
            "Password",
        };

    /// <summary>Đoạn cấm trong tên cột (case-insensitive Contains).</summary>
    public static readonly IReadOnlyList<string> ForbiddenColumnFragments = new[]
    {
        "Phone", "Email", "Address", "Plate", "TaxCode", "AccountNumber",
        "AccountHolder", "Contact", "Birth", "Latitude", "Longitude", "FullName",
        "Password", "Passport", "IdentityCard", "CitizenId",
    };

    /// <summary>Ngoại lệ tên cột — khoá rõ (bảng, cột), không nới bởi bare-name.</summary>
    public static readonly IReadOnlySet<(string Table, string Column)> AllowedPublicColumns =
        new HashSet<(string Table, string Column)>
        {
            ("DimAgency", "Name"),
            ("DimLocation", "Name"),
            ("DimGoodsCategory", "Name"),
            ("DimRoute", "Name"),
        };

    /// <summary>
    /// Kiểm tra một cột: null = OK; string = vi phạm (thông điệp tiếng Việt).
    /// Cột chuỗi bắt buộc khai maxLength dương (schema analytics — chống cột
    /// tên/ghi chú dài chứa PII tự do).
    /// </summary>
    public static string? ColumnViolation(string table, string column, Type clrType, int? maxLength)
    {
        // Only an exact (table, column) pair is exempt, so "Name" stays forbidden on every other
        // table.
        if (!AllowedPublicColumns.Contains((table, column)))
        {
            // The exact-name check runs before the fragment scan, so names like "Name" or "Note",
            // which contain no fragment, are still caught.
            if (ForbiddenColumnNames.Contains(column))
                return $"{table}.{column}: tên cột nằm trong danh sách cấm dữ liệu cá nhân";
            // Matching is by substring, so a fragment also hits wider names: "Phone" blocks
            // "SenderPhoneHash" as well.
            var fragment = ForbiddenColumnFragments.FirstOrDefault(f =>
                column.Contains(f, StringComparison.OrdinalIgnoreCase));
            if (fragment != null)
                return $"{table}.{column}: tên cột chứa \"{fragment}\" — thuộc danh sách cấm dữ liệu cá nhân";
        }

        // The length rule also applies to allowed public columns, so an exempt Name column still
        // needs a maxLength from 1 to 200.
        if (clrType == typeof(string))
        {
            if (maxLength is > 0 and <= MaxStringLength)
                return null;
            // A null, zero or negative maxLength is reported as unlimited; a value over 200 is
            // reported with its number.
            return
                $"{table}.{column}: cột chuỗi {(maxLength is > 0 ? maxLength.ToString() : "không giới hạn")} ký tự — schema analytics chỉ nhận chuỗi ≤ {MaxStringLength}";
        }

        // Non-string columns that pass the name checks are accepted whatever their length setting.
        return null;
    }

    /// <summary>Khoá cấm đưa ra output.</summary>
    public static readonly IReadOnlySet<string> ForbiddenOutputKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ho_ten", "ten_khach", "ten_nguoi_gui", "ten_nguoi_nhan",
            "full_name", "user_name", "ten_dang_nhap",
            "so_dien_thoai", "dien_thoai", "sdt", "phone", "phone_number",
            "email",
            "dia_chi", "dia_chi_chi_tiet", "address",
            "bien_so", "bien_so_xe", "license_plate",
            "so_tai_khoan", "account_number", "ma_so_thue", "tax_code",
            "ngay_sinh", "date_of_birth",
            "lat", "long", "latitude", "longitude", "vi_do", "kinh_do", "toa_do",
        };

    /// <summary>Đoạn cấm trong khoá output (VD so_dia_chi).</summary>
    public static readonly IReadOnlyList<string> ForbiddenOutputKeyFragments = new[]
        { "phone", "email", "address", "dia_chi", "dien_thoai", "bien_so", "plate", "latitude", "longitude" };

    /// <summary>SĐT VN: bắt đầu 0 hoặc +84 — không khớp khi nằm giữa chuỗi số dài hơn.</summary>
    public static readonly Regex PhoneRegex = new(
        @"(?<!\d)(?<!\d[:.,])(?:\+84|0)[\s.\-]?\d(?:[\s.\-]?\d){7,9}(?!\d)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Email.</summary>
    public static readonly Regex EmailRegex = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Biển số VN — 2 số + chữ (+số) + 3-5 số.</summary>
    public static readonly Regex PlateRegex = new(
        @"(?<![A-Za-z0-9])\d{2}[A-Za-z]{1,2}\d?[\s\-.]?\d{3}[.\s]?\d{1,2}(?![A-Za-z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Giá trị ISO datetime/date.</summary>
    public static readonly Regex IsoDateRegex = new(
        @"^\d{4}-\d{2}-\d{2}([T ]\d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?(Z|[+\-]\d{2}:\d{2})?)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Nhãn khung cân bucketed (VD "0-0.5", "2+") — không phải toạ độ dù có chữ số.
    /// </summary>
    public static readonly Regex WeightBinLabelRegex = new(
        @"^\d{1,6}(\.\d{1,3})?(-\d{1,6}(\.\d{1,3})?|\+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Khoá có giá trị là nhãn khung cân (<see cref="WeightBinLabelRegex"/>).
    /// </summary>
    public static readonly IReadOnlySet<string> WeightBinLabelKeys =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "bac_can",
            "bac_can_lon_nhat_tai_diem",
            "weight_bin_labels",
        };

    /// <summary>
    /// The fragment check has no exemption list, so "phone" also rejects keys such as
    /// "phone_count".
    /// </summary>
    public static bool IsForbiddenOutputKey(string key) =>
        ForbiddenOutputKeys.Contains(key) ||
        ForbiddenOutputKeyFragments.Any(f => key.Contains(f, StringComparison.OrdinalIgnoreCase));

    /// <summary>Khớp theo phần cuối segment + bỏ ngoặc vô hướng (VD <c>features[0].bac_can</c>).</summary>
    public static bool IsWeightBinLabelPath(string path)
    {
        // When there is no dot, LastIndexOf gives -1 and the whole path becomes the leaf.
        var leaf = path[(path.LastIndexOf('.') + 1)..];
        // Only the part before the first bracket is kept, so "weight_bin_labels[2]" matches on
        // "weight_bin_labels".
        var bracket = leaf.IndexOf('[');
        if (bracket >= 0)
            leaf = leaf[..bracket];
        // Unlike the output-key lists, this set is case-sensitive, so "Bac_Can" does not match.
        return WeightBinLabelKeys.Contains(leaf);
    }
}

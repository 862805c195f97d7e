namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>Hằng gốc của hợp đồng số liệu phía MCP — một nơi khai, mọi nơi còn lại (mô tả tool, chỉ dẫn
/// server, DataOut.Contract trong convention OQ-7) chỉ đọc chuỗi ghép từ đây. Sửa số phiên bản là xong;
/// đừng khai lại chuỗi "0.5"/"0.5.0"/"2026-09-26" ở file khác.</summary>
public static class AnalyticsMcpContract
{
    /// <summary>Phiên bản hợp đồng.</summary>
    public const string Version = "0.5";

    /// <summary>Ngày hiệu lực.</summary>
    public const string EffectiveDate = "2026-09-26";

    /// <summary>Nhãn ghép ra cho người hỏi biết họ đọc số của hợp đồng nào — DataOut.Contract của mọi tool đọc số liệu.</summary>
    public const string Stamp = $"contract: {Version} — {EffectiveDate}";

    /// <summary>Phiên bản server MCP khai khi khởi tạo (Initialize).</summary>
    public const string ServerVersion = $"{Version}.0";

    /// <summary>Tên hiển thị của server MCP số liệu.</summary>
    public const string ServerTitle = "Kestrel Freight — số liệu vận hành";

    /// <summary>Chỉ dẫn cấp server — cách phục vụ truy vấn số liệu. Giữ ngắn: đây là phần luôn nằm trong ngữ cảnh toàn phiên.</summary>
    public static readonly string Instructions =
        $"Số liệu vận hành của Kestrel Freight cho chương trình nhượng quyền bưu cục. {Stamp}. Mô tả tool + chỉ dẫn này là HỢP ĐỒNG DUY NHẤT: tài liệu nào ghi khác thì tin mô tả tool và báo đội phát triển. "
        + "CHỈ ĐỌC, CHỈ SỐ TỔNG HỢP, KHÔNG dữ liệu cá nhân: không tên người, số điện thoại, địa chỉ chi tiết, biển số; khách, nhân viên, lái xe, xe chỉ có mã băm KH-/NV-/LX-/XE-. "
        + "Số liệu là bản chụp đêm (T−1) nạp vào schema riêng — xem freshness.last_loaded_at. "
        + "Gọi describe_catalog TRƯỚC khi nhóm theo chiều lạ: nó trả mã chiều, mã chỉ tiêu kèm định nghĩa và công thức, mục chưa có dữ liệu kèm lý do, và danh mục khi include_lists=true. "
        + "Ở contract 0.5 chạy describe_catalog, query_shipments, query_stops, get_price_tables, query_vehicles, "
        + "query_revenue, query_claims và query_hub_throughput. "
        + "Mọi chỉ tiêu tiền trả CHƯA VAT, trừ bảng giá của get_price_tables (ĐÃ GỒM VAT, cờ gom_vat) và tiền nhiên liệu của query_vehicles (số trên phiếu, gồm thuế, mã *_gom_thue). "
        + "query_stops là điểm dừng ƯỚC LƯỢNG theo lái xe, chưa nghiệm thu; không có dữ liệu chuyến xe; query_claims chỉ đếm vụ, không có tiền. Chiều/chỉ tiêu có status estimated hoặc partial phải đọc kèm note trước khi dùng số. "
        + "Tham số viết snake_case, ngày YYYY-MM-DD; kết quả luôn là {success, data, error_code, message, errors[], warnings[], extra}. "
        + $"Mã lỗi: {string.Join(", ", AnalyticsMcpContract.ErrorCodes.All)}. Đọc warnings[] trước khi trích số.";

    /// <summary>Mã lỗi có cấu trúc của nguồn số liệu — tên biến bằng tên mã để đối chiếu hợp đồng mà không tra bảng.</summary>
    public static class ErrorCodes
    {
        /// <summary>
        /// The constant's name matches its code value so the contract can be checked without a
        /// lookup table.
        /// </summary>
        public const string InvalidParam = "INVALID_PARAM";
        public const string UnknownDimension = "UNKNOWN_DIMENSION";
        public const string UnknownMetric = "UNKNOWN_METRIC";
        public const string RangeTooLarge = "RANGE_TOO_LARGE";
        public const string TooManyGroups = "TOO_MANY_GROUPS";
        public const string NoData = "NO_DATA";
        public const string NoHistory = "NO_HISTORY";

        /// <summary>
        /// FORBIDDEN, RATE_LIMITED and UNAVAILABLE are listed as literals; this array feeds the
        /// error list in Instructions, so a new code must be added here to be advertised.
        /// </summary>
        public static readonly string[] All =
        [
            InvalidParam, UnknownDimension, UnknownMetric, RangeTooLarge, TooManyGroups,
            NoData, NoHistory, "FORBIDDEN", "RATE_LIMITED", "UNAVAILABLE"
        ];
    }
}

/*
 * Turns a Zalo API error code into a Vietnamese message for users. A static table maps known
 * negative codes to fixed explanations. Describe looks the code up and, for codes not in the
 * table, falls back to the message the platform sent.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public static class ZaloErrorCatalog
    {
        /// <summary>
        /// Filled once by the static initializer and only read afterwards. A code added here makes
        /// its fixed text take priority over whatever message Zalo sends for that code.
        /// </summary>
        private static readonly Dictionary<int, string> Descriptions = new()
        {
            [-32] = "Gọi API quá nhanh, vượt giới hạn tốc độ của Zalo. Thử lại sau ít phút.",
            [-100] = "Ảnh đính kèm đã hết hạn trên máy chủ Zalo. Tải ảnh lên lại rồi gửi.",
            [-200] = "Zalo không gửi được tin nhắn này.",
            [-201] = "Tham số gửi lên không hợp lệ.",
            [-204] = "Official Account đã bị xoá.",
            [-205] = "Không tìm thấy Official Account.",
            [-209] = "Ứng dụng Zalo chưa được kích hoạt (Quản lý ứng dụng → Cài đặt → chuyển sang \"Đang hoạt động\").",
            [-210] = "Tham số vượt quá giới hạn cho phép.",
            [-211] = "Đã hết hạn mức gửi tin của Official Account.",
            [-212] = "Official Account chưa đăng ký sử dụng API này.",
            [-213] = "Khách hàng chưa quan tâm Official Account nên không nhận được tin.",
            [-216] = "Access token không hợp lệ — cần cấp quyền lại cho ứng dụng.",
            [-217] = "Khách hàng đã chặn tin mời quan tâm từ Official Account.",
            [-218] = "Đã quá giới hạn số tin gửi tới khách hàng này.",
            [-219] = "Ứng dụng Zalo đã bị gỡ bỏ hoặc vô hiệu hoá.",
            [-220] = "Access token đã hết hạn — cần làm mới hoặc cấp quyền lại.",
            [-221] = "Official Account chưa được xác thực nên chưa dùng được tính năng này.",
            [-223] = "Official Account chưa cấp quyền cho ứng dụng sử dụng API này.",
            [-224] = "Gói dịch vụ của Official Account chưa hỗ trợ tính năng này.",
            [-227] = "Tài khoản Zalo của khách đã bị khoá hoặc không hoạt động quá 45 ngày.",
            [-230] = "Khách hàng không tương tác với Official Account trong 7 ngày qua nên không gửi được tin.",
            [-232] = "Khách hàng chưa từng tương tác, hoặc lần tương tác cuối đã quá hạn (ngoài cửa sổ 48 giờ). Chờ khách nhắn lại rồi trả lời.",
            [-233] = "Zalo không hỗ trợ loại tin nhắn này.",
            [-234] = "Loại tin này không được phép gửi trong khung 22 giờ đến 6 giờ sáng.",
            [-235] = "API này không hỗ trợ phân loại Official Account hiện tại.",
            [-244] = "Khách hàng đã hạn chế nhận loại tin nhắn này từ Official Account.",
            [-248] = "Nội dung vi phạm tiêu chuẩn nền tảng của Zalo.",
            [-320] = "Ứng dụng cần liên kết Zalo Cloud Account để dùng tính năng trả phí.",
            [-321] = "Tài khoản Zalo Cloud Account đã hết tiền.",
        };

        /// <summary>
        /// Every result starts with the code itself. For example, Describe(-216, "x") gives the
        /// prefix plus the table text for -216. Describe(-999, "x") gives "Zalo báo lỗi -999: x".
        /// Describe(-999, null) or an all-whitespace message gives just "Zalo báo lỗi -999.", with
        /// a period and no colon.
        /// </summary>
        public static string Describe(int errorCode, string? platformMessage)
        {
            // A known code returns here, so a non-empty platformMessage is ignored whenever the
            // table has an entry for the code.
            if (Descriptions.TryGetValue(errorCode, out var text))
                return $"Zalo báo lỗi {errorCode}: {text}";
            // Mã lạ: vẫn báo kèm message gốc để debug được.
            return string.IsNullOrWhiteSpace(platformMessage)
                ? $"Zalo báo lỗi {errorCode}."
                : $"Zalo báo lỗi {errorCode}: {platformMessage}";
        }
    }
}

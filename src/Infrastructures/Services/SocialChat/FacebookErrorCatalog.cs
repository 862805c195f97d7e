/*
 * Turns a Graph API error code and subcode into a staff-facing sentence. The lookup runs in three
 * steps: first the exact (code, subcode) pair table, then the code-only table, then the platform's
 * own message. Every result starts with the same prefix and the code label, so staff can always
 * quote the raw code.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Diễn giải mã lỗi Graph API thành câu dễ hiểu cho nhân viên.</summary>
public static class FacebookErrorCatalog
{
    /// <summary>
    /// Checked before the code-only table, so a known subcode can override the generic text for its
    /// main code.
    /// </summary>
    private static readonly Dictionary<(int Code, int SubCode), string> PairDescriptions = new()
    {
        [(10, 2018278)] = "Đã quá cửa sổ 24 giờ kể từ tin nhắn cuối của khách nên Facebook không cho gửi tự do. Chờ khách nhắn lại rồi trả lời.",
        [(100, 2018001)] = "Không tìm thấy người nhận này trên Page. Kiểm tra lại hội thoại.",
        [(190, 463)] = "Token của Page đã hết hạn — vào trang quản lý kênh kết nối lại Page.",
        [(200, 1545041)] = "Tin nhắn bị Facebook chặn vì vi phạm chính sách gửi tin."
    };

    private static readonly Dictionary<int, string> Descriptions = new()
    {
        [4] = "Ứng dụng đã vượt hạn mức gọi API của Facebook. Thử lại sau ít phút.",
        [10] = "Facebook từ chối vì thiếu quyền gửi tin cho người này (thường là ngoài cửa sổ 24 giờ, hoặc quyền pages_messaging chưa được duyệt).",
        [32] = "Page đã vượt hạn mức gọi API của Facebook. Thử lại sau ít phút.",
        [100] = "Tham số gửi lên không hợp lệ.",
        [190] = "Token không hợp lệ hoặc đã bị thu hồi — vào trang quản lý kênh kết nối lại Page.",
        [200] = "Ứng dụng chưa đủ quyền để làm việc này. Kiểm tra quyền pages_messaging của ứng dụng.",
        [368] = "Hành động tạm bị Facebook chặn vì vi phạm tiêu chuẩn cộng đồng.",
        [551] = "Người dùng này hiện không nhận được tin nhắn (đã chặn Page hoặc vô hiệu hoá tài khoản).",
        [613] = "Gọi API quá nhanh, vượt giới hạn tốc độ của Facebook. Thử lại sau ít phút."
    };

    /// <summary>Ưu tiên cặp mã/mã phụ, rồi mã chính, rồi thông báo gốc của Facebook.</summary>
    public static string Describe(int errorCode, int errorSubCode, string? platformMessage)
    {
        // A subcode of 0 is treated as absent. So (190, 0) is labelled "190", while (190, 463) is
        // labelled "190/463".
        string code = errorSubCode == 0 ? $"{errorCode}" : $"{errorCode}/{errorSubCode}";
        if (PairDescriptions.TryGetValue((errorCode, errorSubCode), out string? pairDescription))
        {
            return "Facebook báo lỗi " + code + ": " + pairDescription;
        }
        // Example: (10, 5) has no pair entry. It falls through to this table's entry for 10, while
        // the label still shows "10/5".
        if (Descriptions.TryGetValue(errorCode, out string? description))
        {
            return "Facebook báo lỗi " + code + ": " + description;
        }
        // With no catalogue hit and a blank or null platform message, only the prefix, the code
        // label and a period are returned.
        if (!string.IsNullOrWhiteSpace(platformMessage))
        {
            return "Facebook báo lỗi " + code + ": " + platformMessage;
        }
        return "Facebook báo lỗi " + code + ".";
    }
}

using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Người phụ trách cũ còn được xem lại hội thoại sau khi nhả hay không, theo lý do nhả.
/// </summary>
public static class ChatReleaseReasonRules
{
    /// <summary>
    /// Chỉ "Khách yêu cầu đổi người" và "Chất lượng chăm sóc kém" cắt quyền xem; mọi lý do khác
    /// giữ quyền xem hội thoại quá khứ.
    /// </summary>
    public static bool KeepsReadAccess(ChatReleaseReason reason) =>
        reason is not (ChatReleaseReason.CustomerRequest or ChatReleaseReason.PoorCareQuality);
}

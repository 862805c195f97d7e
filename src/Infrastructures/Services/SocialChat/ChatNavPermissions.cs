/*
 * Turns a user's role claims into eight flags that control what the chat navigation shows. The
 * Founder role sets every flag. Otherwise each flag comes from one role, from either of two roles,
 * or from a pair of roles that must both be present.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Gom các cờ hiển thị của điều hướng chat từ claim roles một lần. Nghiệp vụ vẫn do phần chat
/// tự kiểm tra, đây chỉ là cờ hiển thị.
/// </summary>
public static class ChatNavPermissions
{
    private const string Founder = "Founder";

    public static ChatNavFlags Resolve(IReadOnlyCollection<string>? roles)
    {
        // Null or empty roles give all eight flags false without looking up any role name.
        if (roles is null || roles.Count == 0)
        {
            return new ChatNavFlags(false, false, false, false, false, false, false, false);
        }

        // Checked once and OR-ed into every flag, so Founder alone is enough to enable all of
        // them.
        var founder = roles.Contains(Founder);

        // CanUpdateAssignmentSettings and CanCreateCustomer need both of their listed roles. For
        // example, a user with only ChatChannel.StaffAssign can open the channel page but cannot
        // update assignment settings.
        return new ChatNavFlags(
            CanViewDistribution: founder
                || roles.Contains("ChatDistribution.Manage")
                || roles.Contains("ChatConversation.ViewChannel"),
            CanOpenChannelPage: founder
                || roles.Contains("ChatChannel.Manage")
                || roles.Contains("ChatChannel.StaffAssign"),
            CanManageChannels: founder || roles.Contains("ChatChannel.Manage"),
            CanUpdateAssignmentSettings: founder
                || (roles.Contains("ChatChannel.StaffAssign")
                    && roles.Contains("ChatDistribution.Manage")),
            CanUseQuickReplies: founder || roles.Contains("ChatConversation.Send"),
            CanManageSharedQuickReplies: founder || roles.Contains("ChatQuickReply.ManageShared"),
            CanCreateCustomer: founder || (roles.Contains("Customer.CreateOrUpdate")
                && roles.Contains("ChatConversation.LinkCustomer")),
            CanCreateOrder: founder || roles.Contains("Order.CreateOrder"));
    }
}

/// <summary>
/// Positional record, so two flag sets with the same values compare equal.
/// </summary>
public sealed record ChatNavFlags(
    bool CanViewDistribution,
    bool CanOpenChannelPage,
    bool CanManageChannels,
    bool CanUpdateAssignmentSettings,
    bool CanUseQuickReplies,
    bool CanManageSharedQuickReplies,
    bool CanCreateCustomer,
    bool CanCreateOrder);

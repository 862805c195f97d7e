namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Gom các cờ quyền về trạng thái hiện diện của CSKH từ claim roles một chỗ.
/// </summary>
public static class ChatPresencePermissions
{
    private const string Founder = "Founder";

    public static ChatPresenceFlags Resolve(IReadOnlyCollection<string>? roles)
    {
        if (roles is null || roles.Count == 0)
        {
            return new ChatPresenceFlags(CanSetStatus: false, CanSuspend: false, CanDelegate: false);
        }

        var founder = roles.Contains(Founder);
        // SetStatus and Suspend both come only from Founder or ManageOthers.
        var canManageOthers = founder || roles.Contains("ChatAgentPresence.ManageOthers");

        return new ChatPresenceFlags(
            CanSetStatus: canManageOthers,
            CanSuspend: canManageOthers,
            CanDelegate: canManageOthers || roles.Contains("ChatDistribution.Manage"));
    }
}

public sealed record ChatPresenceFlags(bool CanSetStatus, bool CanSuspend, bool CanDelegate);

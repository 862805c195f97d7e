using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Tra cột liên lạc theo nền tảng để ghi mã người dùng mạng xã hội vào khách.</summary>
public static class PlatformContactField
{
    /// <summary>Giới hạn độ dài cột; quá thì không ghi thêm.</summary>
    private const int MaxLength = 512;

    /// <summary>
    /// Platforms other than Zalo and Facebook return empty, so Append writes nothing for them.
    /// </summary>
    public static string Read(Customer customer, SocialPlatform platform)
    {
        return platform switch
        {
            SocialPlatform.Zalo => customer.ZaloContact ?? string.Empty,
            SocialPlatform.Facebook => customer.FacebookContact ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>Thêm mã người dùng (kèm tên nếu có) vào cột liên lạc. Trùng hoặc quá dài thì không ghi.</summary>
    public static bool Append(Customer customer, SocialPlatform platform, string externalUserId, string? displayName)
    {
        if (string.IsNullOrWhiteSpace(externalUserId))
        {
            return false;
        }
        string current = Read(customer, platform);
        // Duplicate check is a plain ordinal substring match, so an id that is part of a longer
        // stored id also counts as present.
        if (current.Contains(externalUserId, StringComparison.Ordinal))
        {
            return false;
        }
        // Example: name "An" with id "123" gives "An (123)".
        string entry = string.IsNullOrWhiteSpace(displayName)
            ? externalUserId
            : displayName!.Trim() + " (" + externalUserId + ")";
        // Entries are joined with "; ". Example: "An (123)" plus "456" gives "An (123); 456".
        string next = string.IsNullOrWhiteSpace(current) ? entry : current.TrimEnd() + "; " + entry;
        // When the limit would be passed the whole entry is skipped, never cut short, and the
        // field keeps its old value.
        if (next.Length > MaxLength)
        {
            return false;
        }
        switch (platform)
        {
            case SocialPlatform.Zalo:
                customer.ZaloContact = next;
                return true;
            case SocialPlatform.Facebook:
                customer.FacebookContact = next;
                return true;
            default:
                return false;
        }
    }
}

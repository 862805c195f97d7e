using Lada.Framework.Data.Domains.Network;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Which agency photos may appear on the public page.</summary>
public static class AgencyPublicMedia
{
    /// <summary>Approved, not deleted, and stored (it has a URL).</summary>
    public static bool IsPublic(AgencyMedia media) =>
        media.IsApproved && !media.IsDeleted && !string.IsNullOrEmpty(media.Url);
}

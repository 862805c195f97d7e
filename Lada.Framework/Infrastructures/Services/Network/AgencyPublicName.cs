namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// The public name of an agency page: the brand prefix plus the stored display name, so the
/// prefix can change without touching stored rows.
/// </summary>
public static class AgencyPublicName
{
    public const string Brand = "FENLELIX Express";
    public const string BrandPrefix = Brand + " – ";

    /// <summary>"Hải Phòng" → "FENLELIX Express – Hải Phòng"; a blank display name gives the brand alone.</summary>
    public static string FullName(string? displayName) =>
        string.IsNullOrWhiteSpace(displayName) ? Brand : BrandPrefix + displayName.Trim();
}

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// The system's one icon set: screens pick icons by key from here, never by a class typed by hand.
/// </summary>
public static class BlockIconCatalog
{
    public static IReadOnlyList<BlockIcon> All => BlockHostProfiles.StandardIcons;

    public static BlockIcon? Find(string? key) =>
        key is null ? null : All.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.Ordinal));
}

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// Tên và loại của phường/xã từ danh mục địa giới: danh mục lưu tiền tố (Phường, Xã, Đặc khu ...)
/// riêng, có khi lại lặp tiền tố trong tên.
/// </summary>
public static class FranchiseWardNames
{
    private static readonly string[] KnownTypes = ["Phường", "Xã", "Đặc khu", "Thị trấn"];

    /// <summary>The ward type: the catalogue prefix, else the type word the name starts with, else "Xã".</summary>
    public static string ResolveType(string? prefix, string? name)
    {
        if (!string.IsNullOrWhiteSpace(prefix)) return prefix.Trim();
        var n = (name ?? string.Empty).Trim();
        return KnownTypes.FirstOrDefault(t => n.StartsWith(t + " ", StringComparison.OrdinalIgnoreCase)) ?? "Xã";
    }

    /// <summary>The bare name, without a type word repeated at its start ("Phường Bến Nghé" → "Bến Nghé").</summary>
    public static string ResolveName(string? prefix, string? name)
    {
        var n = (name ?? string.Empty).Trim();
        var type = ResolveType(prefix, n);
        return n.StartsWith(type + " ", StringComparison.OrdinalIgnoreCase) ? n[(type.Length + 1)..].Trim() : n;
    }

    /// <summary>Type and bare name, e.g. "Phường Bến Nghé".</summary>
    public static string DisplayName(string? prefix, string? name) => $"{ResolveType(prefix, name)} {ResolveName(prefix, name)}".Trim();
}

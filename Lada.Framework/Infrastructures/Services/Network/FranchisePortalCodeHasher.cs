using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>Keyed hash of portal access codes, so the table never holds a code that could be looked up in clear.</summary>
public interface IFranchisePortalCodeHasher
{
    /// <summary>False while no key is set; callers then match no code.</summary>
    bool IsConfigured { get; }

    /// <summary>Hex HMAC-SHA256 of the normalized code (NQ marker, separators and case ignored).</summary>
    string Hash(string code);
}

/// <summary>HMAC-SHA256 with the key in the setting FranchisePortal:CodeHashKey.</summary>
public class FranchisePortalCodeHasher : IFranchisePortalCodeHasher
{
    public const string KeySetting = "FranchisePortal:CodeHashKey";
    private readonly byte[]? _key;

    public FranchisePortalCodeHasher(IConfiguration configuration)
    {
        var key = configuration[KeySetting];
        _key = string.IsNullOrWhiteSpace(key) ? null : Encoding.UTF8.GetBytes(key);
    }

    public bool IsConfigured => _key != null;

    public string Hash(string code)
    {
        if (_key == null) throw new InvalidOperationException($"Chưa cấu hình khoá băm mã truy cập ({KeySetting}).");
        var normalized = FranchisePortalAccessRules.Normalize(code);
        return Convert.ToHexStringLower(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(normalized)));
    }
}

/*
 * Immutable records for a deployment pre-check snapshot, where ContentDeployCheck gathers
 * per-table row counts, role states, key/value switches and MCP settings into one result, and
 * defaults keep unset lists empty rather than null.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <summary>部署前置检查结果：schema、表行数、角色、开关与 MCP 配置状态。</summary>
public sealed record ContentDeployCheck
{
    /// <summary>
    /// If not set, this stays at DateTimeOffset's default value.
    /// </summary>
    public DateTimeOffset CheckedAt { get; init; }
    public string Environment { get; init; } = string.Empty;
    public string SchemaVersion { get; init; } = string.Empty;
    public IReadOnlyList<ContentDeployTable> Tables { get; init; } = new List<ContentDeployTable>();
    public IReadOnlyList<ContentDeployRole> Roles { get; init; } = new List<ContentDeployRole>();
    public IReadOnlyList<ContentDeploySwitch> Switches { get; init; } = new List<ContentDeploySwitch>();
    /// <summary>
    /// The default maps by position to empty strings, all three flags false, 5 access-token
    /// minutes, 30 refresh-token days, zero allowlist rules and invalid entries, and no warnings.
    /// </summary>
    public ContentDeployMcp Mcp { get; init; } = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false, false, false, 5, 30, 0, 0, Array.Empty<string>());
    public ContentDeployRequest Request { get; init; }
}

public sealed record ContentDeployTable(string Name, int Rows);
public sealed record ContentDeployRole(string Role, bool Seeded, int Users);
public sealed record ContentDeploySwitch(string Key, string Value);
/// <summary>
/// Invalid allowlist entries are counted apart from IpAllowlistRules.
/// </summary>
public sealed record ContentDeployMcp(
    string PublicUrl,
    string Issuer,
    string Resource,
    string ProtectedResourceMetadataUrl,
    string AuthorizationServerMetadataUrl,
    bool PersistentSigningKey,
    bool PersistentEncryptionKey,
    bool AllowInsecureHttp,
    int AccessTokenMinutes,
    int RefreshTokenDays,
    int IpAllowlistRules,
    int IpAllowlistInvalidEntries,
    IReadOnlyList<string> StartupWarnings);

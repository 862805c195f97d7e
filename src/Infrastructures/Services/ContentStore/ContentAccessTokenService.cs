/*
 * Issues, lists, revokes and checks access tokens whose plain value is shown only once and stored
 * only as a SHA-256 hash. Create validates the input, then the target user's roles, then the
 * caller's roles, before it builds the random token. It inserts the token and its audit entry in
 * one transaction. Revoke also writes its audit entry inside a transaction. Validate is the login
 * path: it finds a token by hashing the presented string, rejects dead tokens and locked users,
 * and updates the last-used time at most once per interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

/// <inheritdoc cref="IContentAccessTokenService"/>
public class ContentAccessTokenService : IContentAccessTokenService
{
    /// <summary>
    /// The default of 90 days applies when ExpiresInDays is null, and requests outside 1..365 are
    /// rejected.
    /// </summary>
    private const int DefaultExpiryDays = 90;
    private const int MaxExpiryDays = 365;
    private const int NameMaxLength = 100;
    private const int PrefixLength = 16; // "lada_cs_" (8) + 8 ký tự đầu random — đủ phân biệt, đủ ngắn nhìn trong list
    /// <summary>
    /// Validate writes LastUsedAt only when the stored value is older than this. A token last used
    /// 3 minutes ago causes no write, while one last used 6 minutes ago is updated.
    /// </summary>
    private static readonly TimeSpan LastUsedUpdateInterval = TimeSpan.FromMinutes(5);
    private readonly IRepository<ContentAccessToken> _tokens;
    private readonly IRepository<ContentAuditLog> _audit;
    private readonly IUserRepository<User> _users;
    private readonly IUserRoleResolver _roles;

    public ContentAccessTokenService(IRepository<ContentAccessToken> tokens, IRepository<ContentAuditLog> audit,
        IUserRepository<User> users, IUserRoleResolver roles)
    {
        _tokens = tokens;
        _audit = audit;
        _users = users;
        _roles = roles;
    }

    public async Task<ContentStoreResult<ContentAccessTokenCreateResultModel>> Create(ContentAccessTokenCreateModel? model, ContentActor? actor)
    {
        actor ??= new ContentActor();
        // A null model fails at once, before any field errors are collected.
        if (model is null) return ContentStoreResult<ContentAccessTokenCreateResultModel>.Fail("VALIDATION_ERROR", "Thiếu payload");
        var v = new ContentStoreValidationResult();

        var name = (model.Name ?? string.Empty).Trim();
        if (name.Length == 0) v.AddError("VALIDATION_ERROR", "REQUIRED", "Name", "Tên token không được rỗng");
        else if (name.Length > NameMaxLength) v.AddError("VALIDATION_ERROR", "MAX_LENGTH", "Name", $"Tên token dài quá {NameMaxLength} ký tự");

        var scopes = NormalizeScopes(model.Scopes, out var unknown);
        foreach (var u in unknown)
            v.AddError("VALIDATION_ERROR", "SCOPE", "Scopes", $"Scope \"{u}\" không hợp lệ — chỉ nhận {string.Join(", ", McpConstants.AllScopes)}");
        // The "required" error is added only when no unknown scopes were sent, so an all-unknown
        // list reports just the per-scope errors.
        if (scopes.Count == 0 && unknown.Count == 0)
            v.AddError("VALIDATION_ERROR", "REQUIRED", "Scopes", "Cần ít nhất một scope");

        var days = model.ExpiresInDays ?? DefaultExpiryDays;
        if (days < 1 || days > MaxExpiryDays)
            v.AddError("VALIDATION_ERROR", "RANGE", "ExpiresInDays", $"ExpiresInDays phải trong 1..{MaxExpiryDays}");

        if (model.UserId <= 0) v.AddError("VALIDATION_ERROR", "REQUIRED", "UserId", "UserId phải > 0");

        // Cheap field checks return here before any database lookup.
        if (!v.IsValid) return ContentStoreResult<ContentAccessTokenCreateResultModel>.FromValidation(v);

        var user = await _users.Query().FirstOrDefaultAsync(u => u.Id == model.UserId);
        if (user is null)
        {
            v.AddError("VALIDATION_ERROR", "NOT_FOUND", "UserId", $"Không có user #{model.UserId} (hoặc đã xoá)");
        }
        else
        {
            var userRoles = await _roles.GetRolesAsync(user.Id) ?? new List<string>();
            // Founder accounts are refused outright. The scope-to-role checks are skipped for them
            // because this branch is exclusive.
            if (userRoles.Contains("Founder"))
            {
                v.AddError("VALIDATION_ERROR", "FOUNDER", "UserId",
                    "Không cấp token MCP cho tài khoản Founder (plan §7.4d) — tạo user riêng cho trợ lý AI");
            }
            else if (!userRoles.Any(McpConstants.IsMcpRole))
            {
                v.AddError("VALIDATION_ERROR", "NO_ROLE", "UserId",
                    $"User {user.UserName} chưa có role {McpConstants.RolePrefixesText} nào — gán role trước khi cấp token");
            }
            else
            {
                // Token "sinh ra gắn với user [role của mặt]" — scope không được vượt tập role của user cấp...
                foreach (var s in scopes)
                {
                    // Each scope maps to a role prefix, and the target user needs at least one
                    // role that starts with it, compared ordinally.
                    var prefix = McpConstants.RolePrefixOfScope(s);
                    if (!userRoles.Any(r => r.StartsWith(prefix, StringComparison.Ordinal)))
                        v.AddError("VALIDATION_ERROR", "SCOPE_ROLE", "Scopes",
                            $"Scope \"{s}\" cần user có role {prefix}* — {user.UserName} chưa có");
                }
            }
            // ...và người thực hiện cấp phải trao được cái mình có (không leo thang qua API).
            var actorRoles = actor.UserId > 0 ? (await _roles.GetRolesAsync(actor.UserId) ?? new List<string>()) : new List<string>();
            // A Founder caller may grant any scope. Other callers are checked once per distinct
            // prefix, so two scopes sharing a prefix give at most one error.
            if (!actorRoles.Contains("Founder"))
            {
                foreach (var prefix in scopes.Select(McpConstants.RolePrefixOfScope).Distinct())
                {
                    if (!actorRoles.Any(r => r.StartsWith(prefix, StringComparison.Ordinal)))
                        v.AddError("VALIDATION_ERROR", "SCOPE_ACTOR", "Scopes",
                            $"Cấp token có scope của mặt {prefix}* thì người cấp cũng phải có role {prefix}* (hoặc Founder) — {(string.IsNullOrEmpty(actor.UserName) ? "tài khoản đang đăng nhập" : actor.UserName)} chưa có");
                }
            }
        }
        // If this point is passed, the user was found, which is what justifies the user! below.
        if (!v.IsValid) return ContentStoreResult<ContentAccessTokenCreateResultModel>.FromValidation(v);

        var now = DateTimeOffset.UtcNow;
        // The 32 random bytes give 43 base64url characters once the single '=' is trimmed, so the
        // plain token is 8 + 43 = 51 characters long.
        var plain = "lada_cs_" + Base64Url(RandomNumberGenerator.GetBytes(32));
        // Only the hash and a 16-character prefix are stored. The prefix is the 8 fixed characters
        // plus the first 8 random ones, which lets a listing tell tokens apart without revealing
        // them.
        var entity = new ContentAccessToken
        {
            UserId = user!.Id,
            Name = name,
            Prefix = plain[..PrefixLength],
            TokenHash = Hash(plain),
            Scopes = string.Join(' ', scopes),
            ExpiresAt = now.AddDays(days)
        };
        entity.Stamp(actor, now);

        // The token insert and its audit row share one transaction, so a failure in either rolls
        // back both before the exception is rethrown.
        using var tx = _tokens.BeginTransaction();
        try
        {
            await _tokens.InsertAsync(entity);
            await _audit.InsertAsync(ContentAuditLogFactory.Create(actor, "create_access_token", nameof(ContentAccessToken), entity.Id,
                ContentStoreJson.Serialize(new { entity.UserId, entity.Name, entity.Prefix, entity.Scopes, entity.ExpiresAt }), now));
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
        // PlainToken is returned only here. No other method can rebuild it from the stored hash.
        return ContentStoreResult<ContentAccessTokenCreateResultModel>.Ok(new ContentAccessTokenCreateResultModel
        {
            Token = ToItem(entity, user.UserName, now),
            PlainToken = plain
        }, new[] { "Chuỗi token chỉ hiện một lần — sao chép ngay; server chỉ lưu hash, không tra lại được" });
    }

    public async Task<List<ContentAccessTokenItem>> List(int? userId, bool includeRevoked)
    {
        // ContentAccessToken có Query() global-filter IsDeleted.
        var q = _tokens.Query();
        // A null or non-positive userId lists tokens for every user.
        if (userId is { } uid && uid > 0) q = q.Where(t => t.UserId == uid);
        if (!includeRevoked) q = q.Where(t => t.RevokedAt == null); // thu hồi = nhìn thấy là bỏ đi (xoá hoàn toàn mới dùng xoá mềm)
        var entities = await q.OrderByDescending(t => t.Id).ToListAsync();

        var userIds = entities.Select(t => t.UserId).Distinct().ToList();
        // Skipping the query when there are no tokens avoids an empty IN lookup. A token whose
        // user is not found gets an empty user name.
        var names = userIds.Count == 0 ? new Dictionary<int, string>()
            : await _users.QueryAll().Where(u => userIds.Contains(u.Id))
                .Select(u => new { u.Id, u.UserName })
                .ToDictionaryAsync(x => x.Id, x => x.UserName ?? string.Empty);

        var now = DateTimeOffset.UtcNow;
        return entities.Select(t => ToItem(t, names.GetValueOrDefault(t.UserId, string.Empty), now)).ToList();
    }

    public async Task<ContentStoreResult<ContentAccessTokenItem>> Revoke(int id, string? reason, ContentActor? actor)
    {
        actor ??= new ContentActor();
        // Lookup is by id only, so an already-revoked token is found and treated as a no-op
        // success.
        var token = await _tokens.Query().FirstOrDefaultAsync(t => t.Id == id); // kể cả đã thu hồi
        if (token is null) return ContentStoreResult<ContentAccessTokenItem>.Fail("TOKEN_NOT_FOUND", $"Không có token #{id}");
        var userName = await _users.QueryAll().Where(u => u.Id == token.UserId).Select(u => u.UserName).FirstOrDefaultAsync() ?? string.Empty;

        var now = DateTimeOffset.UtcNow;
        // A repeat revoke returns the current state with a warning and writes neither the token
        // nor the audit log.
        if (token.RevokedAt is not null)
            return ContentStoreResult<ContentAccessTokenItem>.Ok(ToItem(token, userName, now), new[] { "Token đã thu hồi từ trước — không đổi gì" });

        token.RevokedAt = now;
        token.RevokedBy = actor.UserId;
        // A blank or whitespace-only reason is stored as null, and any other reason is trimmed.
        token.RevokeReason = string.IsNullOrWhiteSpace(reason) ? null : reason!.Trim();
        token.UpdatedBy = actor.UserId;
        token.UpdatedByUserName = actor.UserName ?? string.Empty;
        token.UpdatedTime = now;

        using var tx = _tokens.BeginTransaction();
        try
        {
            await _tokens.UpdateAsync(token);
            await _audit.InsertAsync(ContentAuditLogFactory.Create(actor, "revoke_access_token", nameof(ContentAccessToken), token.Id,
                ContentStoreJson.Serialize(new { token.UserId, token.Prefix, token.RevokeReason }), now));
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
        return ContentStoreResult<ContentAccessTokenItem>.Ok(ToItem(token, userName, now));
    }

    public async Task<ContentAccessTokenValidation> Validate(string rawToken)
    {
        // The prefix check runs before any hashing or database access, so malformed input costs no
        // query.
        if (string.IsNullOrWhiteSpace(rawToken) || !rawToken.StartsWith("lada_cs_", StringComparison.Ordinal))
            return ContentAccessTokenValidation.Fail("Không phải token lada_cs_");

        // The hash must be computed exactly as in Create, so the trimmed string has to match the
        // issued token byte for byte.
        var hash = Hash(rawToken.Trim());
        var token = await _tokens.QueryAll() // IsDeleted: token xoá mềm không đăng nhập được
            .FirstOrDefaultAsync(t => t.TokenHash == hash);
        if (token is null) return ContentAccessTokenValidation.Fail("Token không tồn tại");
        // QueryAll bypasses the soft-delete filter, so a deleted token is found and gets its own
        // message instead of "not found".
        if (token.IsDeleted) return ContentAccessTokenValidation.Fail($"Token #{token.Id} đã xoá");
        if (token.RevokedAt is not null) return ContentAccessTokenValidation.Fail($"Token #{token.Id} đã thu hồi");

        var now = DateTimeOffset.UtcNow;
        // A token expires at exactly its ExpiresAt instant. A null ExpiresAt never expires.
        if (token.ExpiresAt is { } exp && exp <= now)
            return ContentAccessTokenValidation.Fail($"Token #{token.Id} hết hạn");

        var user = await _users.Query().FirstOrDefaultAsync(u => u.Id == token.UserId);
        if (user is null) return ContentAccessTokenValidation.Fail($"User #{token.UserId} của token #{token.Id} không còn");
        // A LockoutEnd in the future blocks the token even when the token itself is valid.
        if (user.LockoutEnd is { } lockoutEnd && lockoutEnd > now)
            return ContentAccessTokenValidation.Fail($"User {user.UserName} đang bị khoá");

        // LastUsedAt debounce 5' để mỗi MCP request không ghi DB (an toàn đồng thời: hai request cùng ghi cùng giá trị gần nhau).
        if (token.LastUsedAt is null || now - token.LastUsedAt.Value > LastUsedUpdateInterval)
        {
            token.LastUsedAt = now;
            // A failed LastUsedAt write is swallowed so validation still succeeds.
            try { await _tokens.UpdateAsync(token); } catch { /* best-effort — không làm hỏng validate nếu lưu last-used lỗi */ }
        }

        return new ContentAccessTokenValidation
        {
            Success = true,
            TokenId = token.Id,
            TokenName = token.Name,
            UserId = user.Id,
            UserName = user.UserName ?? string.Empty,
            Scopes = SplitScopes(token.Scopes)
        };
    }

    /// <summary>Hợp lệ hoá scope gửi lên: trim/lower, khử trùng; scope lạ → <paramref name="unknown"/> (báo lỗi, không âm thầm lờ đi).</summary>
    private static List<string> NormalizeScopes(IEnumerable<string>? raw, out List<string> unknown)
    {
        // The unknown list keeps the caller's original, untrimmed text, so error messages echo
        // what was actually sent.
        unknown = new List<string>();
        var valid = new List<string>();
        foreach (var s in raw ?? Enumerable.Empty<string>())
        {
            // Trimming and lowercasing make " X " and "x" count as one scope. The first occurrence
            // wins, and order is kept. Blank entries are dropped silently rather than reported.
            var n = (s ?? string.Empty).Trim().ToLowerInvariant();
            if (n.Length == 0) continue;
            if (!McpConstants.AllScopes.Contains(n)) unknown.Add(s ?? string.Empty);
            else if (!valid.Contains(n)) valid.Add(n);
        }
        return valid;
    }

    /// <summary>
    /// Scopes are stored space-joined by Create. Splitting with RemoveEmptyEntries turns null or
    /// empty into an empty list.
    /// </summary>
    internal static List<string> SplitScopes(string? scopes)
        => (scopes ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>SHA-256 hex (lowercase) — dùng chung validate + (test) seed.</summary>
    public static string Hash(string plain)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plain))).ToLowerInvariant();

    /// <summary>base64url không padding (an toàn URL/header/log).</summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// IsActive is false once the token is revoked or its ExpiresAt is at or before now. A token
    /// with no expiry that is not revoked counts as active.
    /// </summary>
    private static ContentAccessTokenItem ToItem(ContentAccessToken t, string userName, DateTimeOffset now) => new()
    {
        Id = t.Id,
        UserId = t.UserId,
        UserName = userName,
        Name = t.Name,
        Prefix = t.Prefix,
        Scopes = SplitScopes(t.Scopes),
        ExpiresAt = t.ExpiresAt,
        LastUsedAt = t.LastUsedAt,
        RevokedAt = t.RevokedAt,
        RevokedBy = t.RevokedBy,
        RevokeReason = t.RevokeReason,
        IsActive = t.RevokedAt is null && (t.ExpiresAt is null || t.ExpiresAt.Value > now),
        CreatedTime = t.CreatedTime.GetValueOrDefault(),
        CreatedByUserName = t.CreatedByUserName
    };
}

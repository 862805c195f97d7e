/*
 * Maps staff user ids to display names through a per-id memory cache, using one batched repository
 * query for cache misses. It also answers whether a staff user can be assigned and which staff
 * match a search keyword. Both of those build on the same query from AssignableStaff, so they
 * apply the same staff-type, lockout, restriction, self and manager filters.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Resolves the names of internal staff users for social chat with a memory cache,
/// and serves the assignable-staff autocomplete.
/// </summary>
public class ChatStaffDirectory : IChatStaffDirectory
{
    /// <summary>
    /// Each id gets its own cache entry under this prefix, so id 7 is stored as
    /// "chat-staff-name-7".
    /// </summary>
    private const string CacheKeyPrefix = "chat-staff-name-";
    private const int SuggestLimit = 30;
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(10);

    private readonly IUserRepository<User> _userRepository;
    private readonly IMemoryCache _cache;

    public ChatStaffDirectory(IUserRepository<User> userRepository, IMemoryCache cache)
    {
        _userRepository = userRepository;
        _cache = cache;
    }

    public async Task<IReadOnlyDictionary<int, string>> GetNamesAsync(IEnumerable<int?> staffIds)
    {
        // Null, zero and negative ids are dropped and duplicates collapsed, so { 3, null, 3, 0, 7
        // } becomes [3, 7].
        var ids = (staffIds ?? Array.Empty<int?>()).Where(id => id.HasValue && id.Value > 0)
            .Select(id => id!.Value).Distinct().ToList();

        var result = new Dictionary<int, string>();
        if (ids.Count == 0)
            return result;

        var missing = new List<int>();
        foreach (var id in ids)
        {
            // A cached null counts as a miss and is looked up again.
            if (_cache.TryGetValue(CacheKeyPrefix + id, out string? cached) && cached != null)
                result[id] = cached;
            else
                missing.Add(id);
        }

        if (missing.Count > 0)
        {
            // All misses are fetched in one query. Ids with no matching user are left out of the
            // result and are not cached, so they are queried again on every call.
            var rows = await _userRepository.Query()
                .Where(u => missing.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName, u.UserName })
                .ToListAsync();

            foreach (var row in rows)
            {
                // A blank FullName falls back to UserName, and then to an empty string. That empty
                // name is still cached and returned.
                var name = !string.IsNullOrWhiteSpace(row.FullName) ? row.FullName! : (row.UserName ?? string.Empty);
                result[row.Id] = name;
                _cache.Set(CacheKeyPrefix + row.Id, name, CacheDuration);
            }
        }

        return result;
    }

    public async Task<string> GetNameAsync(int? staffId)
    {
        var map = await GetNamesAsync(new[] { staffId });
        // A null id, or one with no user, yields an empty string rather than null.
        return staffId.HasValue && map.TryGetValue(staffId.Value, out var name) ? name : string.Empty;
    }

    public async Task<bool> IsAssignableAsync(int staffId, int? managerId = null, int? selfUserId = null, IReadOnlyCollection<int>? restrictToStaffIds = null)
    {
        // Non-positive ids are rejected without touching the database.
        if (staffId <= 0) return false;
        return await AssignableStaff(managerId, selfUserId, restrictToStaffIds).AnyAsync(u => u.Id == staffId);
    }

    public async Task<List<ChatStaffOptionItem>> SuggestAsync(string? keyword, int? managerId = null, int? selfUserId = null, IReadOnlyCollection<int>? restrictToStaffIds = null)
    {
        var query = AssignableStaff(managerId, selfUserId, restrictToStaffIds);

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // Both the keyword and the columns are lowercased, so matching ignores case and
            // surrounding spaces.
            var normalized = keyword.Trim().ToLower();
            query = query.Where(u =>
                (u.UserName != null && u.UserName.ToLower().Contains(normalized)) ||
                (u.FullName != null && u.FullName.ToLower().Contains(normalized)));
        }

        // Results are ordered by FullName and capped at SuggestLimit, so a broad keyword returns
        // at most 30 options.
        return await query
            .OrderBy(u => u.FullName)
            .Take(SuggestLimit)
            .Select(u => new ChatStaffOptionItem
            {
                Id = u.Id,
                FullName = string.IsNullOrWhiteSpace(u.FullName) ? (u.UserName ?? string.Empty) : u.FullName!
            })
            .ToListAsync();
    }

    /// <summary>
    /// Internal users (UserType = 10) that are not locked out. When a selfUserId is given
    /// the candidates are that single user; otherwise, when a managerId is given, the
    /// candidates are the staff whose UserPreference attaches to that manager.
    /// </summary>
    private IQueryable<User> AssignableStaff(int? managerId, int? selfUserId, IReadOnlyCollection<int>? restrictToStaffIds = null)
    {
        var query = _userRepository.Query().Where(u => u.UserType == UserType.Staff);

        // Null means no restriction, but an empty collection matches nobody.
        if (restrictToStaffIds != null)
            query = query.Where(u => restrictToStaffIds.Contains(u.Id));

        // Loại trừ tất cả tài khoản bị khóa
        var now = DateTimeHelper.CurrentTime();
        // A user is excluded only while lockout is enabled and LockoutEnd is still later than now.
        query = query.Where(u => !u.LockoutEnabled || u.LockoutEnd == null || u.LockoutEnd <= now);

        // When both are given, selfUserId takes precedence over managerId. Values of zero or below
        // are treated as absent.
        if (selfUserId.HasValue && selfUserId.Value > 0)
        {
            query = query.Where(u => u.Id == selfUserId.Value);
        }
        else if (managerId.HasValue && managerId.Value > 0)
        {
            query = query.Where(u => u.UserPreference != null && u.UserPreference.ManagerId == managerId.Value);
        }

        return query;
    }
}

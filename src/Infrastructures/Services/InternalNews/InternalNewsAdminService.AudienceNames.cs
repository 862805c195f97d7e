/*
 * Turns news audience rows into display names, reach flags and a one-line summary, and holds small
 * shared helpers for audit stamping and reading search filters. DescribeAudiencesAsync and
 * SummarizeAsync both go through TargetNamesAsync. That method gathers the distinct target ids per
 * kind with TargetIds and runs one query per kind, using UserNamesAsync for users.
 * DescribeAudiencesAsync also loads target facts once and checks each row on its own. Stamp and
 * the ReadInt/ReadString readers stand apart from that flow.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    private async Task<List<InternalNewsAudienceItem>> DescribeAudiencesAsync(IReadOnlyList<InternalNewsAudience> rows)
    {
        var models = InternalNewsAudienceRules.ToModels(rows);
        // Names are keyed by kind and target id, so a target missing from the database yields a
        // null TargetName at the lookup below.
        var names = await TargetNamesAsync(models);
        var facts = await TargetFactsAsync(models);

        // The index pairs each row with models[i], so this relies on ToModels returning one model
        // per row in the same order.
        return rows.Select((r, i) =>
        {
            var item = r.ToItem();
            item.TargetName = names.GetValueOrDefault((r.Kind, r.TargetId));
            // Each row is checked alone against the FenlelixOnly scope with facts loaded once for
            // all rows. A non-null result marks the row as reaching franchise staff.
            item.IsFranchiseOnly = InternalNewsAudienceRules.CheckAudienceScope([models[i]],
                    InternalNewsAudienceScope.FenlelixOnly, facts)
                is not null;
            return item;
        }).ToList();
    }

    private async Task<string?> SummarizeAsync(InternalNewsAudienceScope audienceScope,
        IReadOnlyList<InternalNewsAudienceModel> audiences)
    {
        // An empty audience list gives no summary at all, rather than a reach label followed by
        // nothing.
        if (audiences.Count == 0)
        {
            return null;
        }

        var names = await TargetNamesAsync(audiences);
        // AllStaff rows get a fixed label with no lookup. Agencies that include children get a
        // suffix. Any target whose name was not found shows "?".
        var parts = audiences.Select(a => a.Kind switch
        {
            InternalNewsAudienceKind.AllStaff => "Tất cả",
            InternalNewsAudienceKind.Agency
                when a.IncludeChildren => $"{names.GetValueOrDefault((a.Kind, a.TargetId), "?")} (+đơn vị con)",
            _ => names.GetValueOrDefault((a.Kind, a.TargetId), "?"),
        });

        var reach = audienceScope == InternalNewsAudienceScope.FenlelixOnly
            ? "Chỉ nhân viên FENLELIX"
            : "Gồm cả bưu cục NQ";

        var text = $"{reach}: {string.Join(" · ", parts)}";
        // The text is capped at 512 characters. A 600-character text keeps its first 509
        // characters plus "...", which is exactly 512. A text of exactly 512 is returned
        // unchanged.
        return text.Length <= 512 ? text : string.Concat(text.AsSpan(0, 509), "...");
    }

    /// <summary>
    /// Display names for the audience rows — one batched lookup per target kind.
    /// </summary>
    private async Task<Dictionary<(InternalNewsAudienceKind Kind, int? TargetId), string>> TargetNamesAsync(
        IReadOnlyList<InternalNewsAudienceModel> audiences)
    {
        // The key includes the kind, so an agency and a user that share a numeric id do not
        // overwrite each other.
        var names = new Dictionary<(InternalNewsAudienceKind, int?), string>();

        var agencyIds = TargetIds(audiences, InternalNewsAudienceKind.Agency);
        if (agencyIds.Count > 0)
        {
            // Querying with Contains on the id list gives one round trip for all agency targets
            // instead of one per row.
            var found = await _agencies.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => new { a.Id, a.Name, a.AgencyType })
                .ToListAsync();

            foreach (var (id, name, type) in found.Select(a => (a.Id, a.Name, a.AgencyType)))
            {
                // An agency with a null name falls back to a label carrying its id. Ids with no
                // matching agency get no entry.
                names[(InternalNewsAudienceKind.Agency, id)] = name
                    ?? $"Đơn vị {id}";
            }
        }

        var userIds = TargetIds(audiences, InternalNewsAudienceKind.User);
        if (userIds.Count > 0)
        {
            // UserNamesAsync drops unknown ids, so those users stay absent from the map.
            foreach (var (id, name) in await UserNamesAsync(userIds))
            {
                names[(InternalNewsAudienceKind.User, id)] = name;
            }
        }

        var permissionIds = TargetIds(audiences, InternalNewsAudienceKind.Permission);
        if (permissionIds.Count > 0)
        {
            var found = await _permissions.QueryAll()
                .Where(p => permissionIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Name })
                .ToListAsync();

            foreach (var (id, name) in found.Select(p => (p.Id, p.Name)))
            {
                names[(InternalNewsAudienceKind.Permission, id)] = name
                    ?? $"Quyền {id}";
            }
        }

        return names;
    }

    /// <summary>
    /// Label for an audience that targets every agency of one type.
    /// </summary>
    internal static string AgencyTypeLabel(AgencyType type)
    {
        // PostOffice has a fixed label. Other types use the enum description with its first letter
        // lowercased, so a description "Abc" becomes "Mọi abc".
        if (type == AgencyType.PostOffice)
        {
            return "Mọi bưu cục nhượng quyền";
        }

        var description = EnumHelper.GetDescription(type);
        return description.Length != 0
            ? $"Mọi {char.ToLowerInvariant(description[0])}{description.Substring(1)}"
            : $"Mọi loại đơn vị {(int)type}";
    }

    private static List<int> TargetIds(IEnumerable<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceKind kind) =>
        audiences.Where(a => a.Kind == kind && a.TargetId.HasValue)
            .Select(a => a.TargetId!.Value).Distinct().ToList();

    private static void Stamp<T>(T entity, InternalNewsActor actor, DateTimeOffset now, bool creating)
        where T : Lada.Framework.Data.Domains.BaseEntities.BaseEntityWithKey<int>
    {
        // On create, both the created and updated fields get the same actor and time. Later saves
        // touch only the updated fields, so the creation record is kept.
        if (creating)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = actor.UserId;
            entity.CreatedByUserName = actor.UserName;
        }

        entity.UpdatedTime = now;
        entity.UpdatedBy = actor.UserId;
        entity.UpdatedByUserName = actor.UserName;
    }

    private static int? ReadInt(JObject? search, string key)
    {
        // Keys match case-insensitively. A null search object or a missing key yields a null
        // token.
        var token = search?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        if (token?.Type is null or JTokenType.Null)
        {
            return null;
        }

        // Integer tokens are cast directly, while other tokens are parsed from their text. "42"
        // gives 42, but "abc" or 4.5 gives null.
        return token.Type == JTokenType.Integer
            ? (int)token
            : int.TryParse(token.ToString(), out var value) ? value : null;
    }

    private static string? ReadString(JObject? search, string key)
    {
        var token = search?.GetValue(key, StringComparison.OrdinalIgnoreCase);
        // Non-null tokens of any type are returned as text, so a number 7 comes back as "7".
        return token is null or { Type: JTokenType.Null } ? null : token.ToString();
    }

    /// <summary>
    /// Resolves user ids to display names. Unknown ids are left out.
    /// </summary>
    private async Task<Dictionary<int, string>> UserNamesAsync(IEnumerable<int> userIds)
    {
        var ids = userIds.Distinct().ToList();
        return (await _users.QueryAll()
                .Where(u => ids.Contains(u.Id))
                .Select(u => new { u.Id, u.FullName, u.UserName })
                .ToListAsync())
            .ToDictionary(u => u.Id, u => string.IsNullOrWhiteSpace(u.FullName) ? u.UserName ?? string.Empty : u.FullName);
    }
}

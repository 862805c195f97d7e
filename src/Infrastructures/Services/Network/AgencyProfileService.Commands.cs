/*
 * Handles staff deletion and reordering for an agency profile, cleans profile update input, and
 * validates opening hours, JSON and public text. It also loads profiles, checks a user's access,
 * and builds per-agency publish contexts and precondition checks in batches. Write paths share one
 * order: check field-level write permission, load the profile by agency id, compare the optional
 * expected version, validate, stamp the changed rows, then call CommitAsync with an action name,
 * an audit payload and a callback that persists the rows. A non-null ProposalRun changes this path
 * for staff deletion.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    /// <summary>
    /// A non-null run skips the field-policy check. With DryRun set, the version check is also
    /// skipped, and the method returns a probe with an empty list without writing anything.
    /// Otherwise the row is soft-deleted, committed, and the refreshed detail is returned.
    /// </summary>
    private async Task<AgencyProfileResult<AgencyProfileDetailItem>> DeleteStaffCoreAsync(
        AgencyStaffDeleteModel model,
        AgencyProfileActor actor,
        AgencyProfileScope scope,
        ProposalRun? run)
    {
        if (run == null && !AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Staff, scope))
            return ForbiddenField(AgencyFieldGroup.Staff);

        var profile = await FindProfileAsync(model.AgencyId);
        if (profile == null) return NotFound(model.AgencyId);
        // The conflict is raised only when a caller supplies ExpectedVersion and it differs from
        // the stored VersionNo. Omitting it skips the check.
        if (run is not { DryRun: true } && model.ExpectedVersion is { } ev && ev != profile.VersionNo)
            return await ConflictAsync(profile, scope, ev);

        // The lookup matches both the staff id and the profile's AgencyId, so an id belonging to
        // another agency gives STAFF_NOT_FOUND.
        var row = await _staffRepo.Query().FirstOrDefaultAsync(s => s.Id == model.Id && s.AgencyId == profile.AgencyId);
        if (row is null) return Fail("STAFF_NOT_FOUND", $"Không tìm thấy nhân sự #{model.Id} của bưu cục này.", nameof(model.Id));

        // A dry run only confirms that the delete would apply. It marks the run as changed, and
        // the row stays untouched.
        if (run is { DryRun: true })
        {
            run.Changed = true;
            return ProbeResult(new List<string>());
        }

        var now = DateTimeOffset.Now;
        // This is a soft delete. The row stays in storage with IsDeleted set and is saved through
        // UpdateAsync inside the commit callback.
        row.IsDeleted = true;
        Stamp(row, actor, now, false);
        // The audit payload records the row's id, name and role title. The repository update runs
        // as the callback, wrapped by WithRun together with the profile and the run.
        await CommitAsync(profile, actor, "DeleteStaff", new
        {
            row.Id,
            row.FullName,
            row.RoleTitle
        }, run?.ChangeNote, row.ShowOnWeb,
            WithRun(async () => { await _staffRepo.UpdateAsync(row); }, profile, run));
        if (run != null) run.Changed = true;

        return AgencyProfileResult<AgencyProfileDetailItem>.Ok(
            await BuildDetailAsync(profile, scope), "");
    }

    /// <summary>
    /// The request must list every staff row of the agency exactly once, in the new order. Partial
    /// lists, duplicates and foreign ids are rejected before anything changes.
    /// </summary>
    public Task<AgencyProfileResult<AgencyProfileDetailItem>> ReorderStaff(AgencyStaffReorderModel model, AgencyProfileActor actor)
        => Guarded(async () =>
        {
            var scope = await RequireAccessAsync(actor, model.AgencyId);
            if (!AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Staff, scope))
                return ForbiddenField(AgencyFieldGroup.Staff);

            var profile = await FindProfileAsync(model.AgencyId);
            if (profile == null) return NotFound(model.AgencyId);
            if (model.ExpectedVersion is { } ev && ev != profile.VersionNo)
                return await ConflictAsync(profile, scope, ev);

            // A null Ids counts as empty. Duplicates are caught by comparing counts: [3,3] has one
            // distinct id against a count of two.
            var ids = model.Ids ?? [];
            if (ids.Distinct().Count() != ids.Count)
                return Fail("VALIDATION_ERROR", "Danh sách nhân sự bị lặp.", nameof(model.Ids));

            var rows = await _staffRepo.Query().Where(s => s.AgencyId == profile.AgencyId).ToListAsync();
            // Each unknown id becomes its own error key, such as "Ids:7", so a client can flag the
            // exact entries.
            var strangers = ids.Where(id => rows.All(r => r.Id != id)).ToList();
            if (strangers.Count > 0)
                return AgencyProfileResult<AgencyProfileDetailItem>.Fail("STAFF_NOT_FOUND",
                    "Không tìm thấy nhân sự " + string.Join(", ", strangers.Select(f => $"#{f}")) + " của bưu cục này.",
                    strangers.Select(h => $"{nameof(model.Ids)}:{h}"));
            // Duplicates and strangers are already excluded here, so equal counts mean ids is a
            // permutation of the rows. For rows 4, 5 and 6, sending [6,4] fails with 2 against 3.
            if (ids.Count != rows.Count)
                return Fail("VALIDATION_ERROR", $"Phải gửi đủ {rows.Count} nhân sự theo thứ tự mới (đang gửi {ids.Count}).", nameof(model.Ids));

            var now = DateTimeOffset.Now;
            var moved = new List<AgencyStaffDisplay>();
            // SortOrder is the 1-based list position. Only rows whose order actually changes are
            // stamped and saved. With orders 4:1, 5:2, 6:3 and ids [4,6,5], row 4 is skipped and
            // rows 6 and 5 move.
            for (var i = 0; i < ids.Count; i++)
            {
                var row = rows.Single(r => r.Id == ids[i]);
                if (row.SortOrder == i + 1) continue;
                row.SortOrder = i + 1;
                Stamp(row, actor, now, false);
                moved.Add(row);
            }
            // When nothing moved, the current detail is returned without calling CommitAsync.
            if (moved.Count == 0)
                return AgencyProfileResult<AgencyProfileDetailItem>.Ok(await BuildDetailAsync(profile, scope));

            // The boolean passed is true when at least one moved row has ShowOnWeb set.
            await CommitAsync(profile, actor, "ReorderStaff", new { Ids = ids },
                null, moved.Any(s => s.ShowOnWeb),
                async () => { foreach (var f in moved) await _staffRepo.UpdateAsync(f); });

            return AgencyProfileResult<AgencyProfileDetailItem>.Ok(
                await BuildDetailAsync(profile, scope), "");
        });

    /// <summary>
    /// Builds a fresh model instead of mutating the input. Text fields pass through Clean, both
    /// phones through NormalizePhone, and coordinates are rounded to 6 decimals. Ids, flags, groups
    /// and the version are copied unchanged.
    /// </summary>
    private static AgencyProfileUpdateModel Normalize(AgencyProfileUpdateModel m) => new()
    {
        AgencyId = m.AgencyId,
        ExpectedVersion = m.ExpectedVersion,
        Groups = m.Groups,
        ChangeNote = m.ChangeNote,
        DisplayName = Clean(m.DisplayName),
        IsHub = m.IsHub,
        Latitude = m.Latitude is { } a ? Math.Round(a, 6) : null,
        Longitude = m.Longitude is { } b ? Math.Round(b, 6) : null,
        GooglePlaceId = Clean(m.GooglePlaceId),
        PhoneMain = AgencyProfileValidation.NormalizePhone(m.PhoneMain),
        PhoneAds = AgencyProfileValidation.NormalizePhone(m.PhoneAds),
        ZaloOaUrl = Clean(m.ZaloOaUrl),
        FacebookUrl = Clean(m.FacebookUrl),
        GbpUrl = Clean(m.GbpUrl),
        Email = Clean(m.Email),
        PausedMessage = Clean(m.PausedMessage),
        Intro = Clean(m.Intro),
        FaqJson = Clean(m.FaqJson),
        AcceptsGoodsJson = Clean(m.AcceptsGoodsJson),
        PriceHintJson = Clean(m.PriceHintJson),
        CapabilitiesJson = Clean(m.CapabilitiesJson),
        ServiceAreaNote = Clean(m.ServiceAreaNote),
        MetaTitle = Clean(m.MetaTitle),
        MetaDescription = Clean(m.MetaDescription),
        OgMediaId = m.OgMediaId
    };

    private static void AddContentIssues(List<Issue> issues, IEnumerable<AgencyPublicText> texts)
    {
        // The texts are materialised once because both rule sets enumerate them.
        var publicTexts = texts.ToList();
        issues.AddRange(AgencyContentRules.FindPhones(publicTexts).Select(hit =>
            new Issue("PHONE_IN_CONTENT", hit.Field, AgencyContentRules.PhoneMessage(hit))));
        issues.AddRange(AgencyContentRules.GateErrors(publicTexts).Select(error =>
            new Issue("CONTENT_GATE", error.Field, AgencyContentRules.GateMessage(error))));
    }

    /// <summary>
    /// Returns a Vietnamese error fragment, or null when valid. Open and close are required and
    /// must fall in [00:00, 24:00). Cutoff is optional but range-checked when present. Equal open
    /// and close is rejected, but open later than close, such as 22:00–02:00, is not.
    /// </summary>
    private static string? ValidateOpening(TimeSpan? open, TimeSpan? close, TimeSpan? cutoff)
    {
        static bool InDay(TimeSpan t) => t >= TimeSpan.Zero && t < TimeSpan.FromHours(24);
        if (open is null || close is null) return "ngày làm việc phải có giờ mở và giờ đóng (hoặc đánh dấu nghỉ).";
        if (!InDay(open.Value) || !InDay(close.Value) || cutoff is { } valueCutoff && !InDay(valueCutoff)) return "giờ phải nằm trong 00:00–23:59.";
        return open == close ? "giờ mở và giờ đóng trùng nhau." : null;
    }

    /// <summary>
    /// A null expected type accepts any parsed token. Text that fails to parse returns false rather
    /// than throwing.
    /// </summary>
    private static bool IsJson(string value, Newtonsoft.Json.Linq.JTokenType? expected)
    {
        try
        {
            var token = Newtonsoft.Json.Linq.JToken.Parse(value);
            return expected is null || token.Type == expected;
        }
        catch (Newtonsoft.Json.JsonReaderException)
        {
            return false;
        }
    }

    /// <summary>Parse a JSON array of integer ids; null when it is not a valid int array.</summary>
    private static List<int>? ParseIntArray(string value)
    {
        try
        {
            // Anything other than an array, or any non-integer element, yields null. Duplicates
            // are dropped, so "[3,1,3]" gives two ids. An integer too large for int raises
            // OverflowException, which is caught and also yields null.
            var array = Newtonsoft.Json.Linq.JToken.Parse(value) as Newtonsoft.Json.Linq.JArray;
            return array is null || array.Any(t => t.Type != Newtonsoft.Json.Linq.JTokenType.Integer)
                ? null
                : array.Select(t => t.ToObject<int>()).Distinct().ToList();
        }
        catch (Exception e) when (e is Newtonsoft.Json.JsonReaderException or OverflowException)
        {
            return null;
        }
    }

    // ── Internal ───────────────────────────────────────────────────────────

    private Task<AgencyProfile?> FindProfileAsync(int agencyId)
        => _profileRepo.Query().FirstOrDefaultAsync(p => p.AgencyId == agencyId);

    /// <summary>
    /// The scope is returned only after EnsureCanAccess has been called with the requested agency
    /// id.
    /// </summary>
    private async Task<AgencyProfileScope> RequireAccessAsync(AgencyProfileActor actor, int agencyId)
    {
        var scope = await _scopeResolver.ResolveAsync(actor.UserId);
        scope.EnsureCanAccess(agencyId);
        return scope;
    }

    private IQueryable<AgencyServicePageRow> ServicePagesQuery() => AgencyProfileQueries.ServicePages(_urlRecordRepo.Query(), _productRepo.Query());

    /// <summary>
    /// Each source is queried once for the whole batch and then matched in memory per profile. An
    /// empty input returns an empty dictionary without any queries. Agencies with no profile row
    /// get no entry.
    /// </summary>
    private async Task<Dictionary<int, AgencyPublishContext>> BuildPublishContextsAsync(int[] agencyIds)
    {
        var result = new Dictionary<int, AgencyPublishContext>();
        if (agencyIds.Length == 0) return result;

        var profiles = await _profileRepo.Query().Where(p => agencyIds.Contains(p.AgencyId)).ToListAsync();
        var agencies = await _agencyRepo.Query().Where(a => agencyIds.Contains(a.Id)).ToListAsync();
        // Only positive city and ward ids are looked up, so a zero id leaves City or Ward null.
        var locationIds = agencies.SelectMany(a => new[] { a.CityId, a.WardId }).Where(i => i > 0).Distinct().ToArray();
        var locations = await _locationRepo.Query().Where(l => locationIds.Contains(l.Id)).ToListAsync();
        var hours = await _hourRepo.Query().Where(h => agencyIds.Contains(h.AgencyId)).ToListAsync();
        var routeCounts = await AgencyProfileQueries.RouteCounts(_routeRepo.Query(), agencyIds).ToListAsync();
        var coverage = await AgencyProfileQueries.CoverageCounts(_locationRepo.Query(), agencyIds).ToListAsync();
        var prefixes = AgencyProfileValidation.ParsePrefixes(await _appConfig.GetConfigValueAsync(ConfigAllowedPhonePrefixes));
        var media = await _mediaRepo.Query().Where(m => agencyIds.Contains(m.AgencyId)).ToListAsync();

        // Content posture: loaded once per batch, applied per profile.
        var introCorpus = await LoadIntroCorpusAsync();
        foreach (var profile in profiles)
        {
            var agency = agencies.FirstOrDefault(a => a.Id == profile.AgencyId);
            result[profile.AgencyId] = new AgencyPublishContext
            {
                Profile = profile,
                Agency = agency,
                City = agency is null ? null : locations.FirstOrDefault(l => l.Id == agency.CityId),
                Ward = agency is null ? null : locations.FirstOrDefault(l => l.Id == agency.WardId),
                Hours = hours.Where(h => h.AgencyId == profile.AgencyId).ToList(),
                RouteCount = routeCounts.FirstOrDefault(r => r.AgencyId == profile.AgencyId)?.Count ?? 0,
                CoverageWardCount = coverage.FirstOrDefault(c => c.AgencyId == profile.AgencyId)?.Count ?? 0,
                AllowedPhonePrefixes = prefixes,
                Media = media.Where(m => m.AgencyId == profile.AgencyId).ToList(),
                IntroCorpus = introCorpus
            };
        }

        return result;
    }

    /// <summary>
    /// Only agencies that have a profile receive a check. Contexts are evaluated one at a time.
    /// </summary>
    private async Task<Dictionary<int, AgencyPublishCheck>> BuildChecksAsync(int[] agencyIds)
    {
        var checks = new Dictionary<int, AgencyPublishCheck>();
        var contexts = await BuildPublishContextsAsync(agencyIds);
        foreach (var (id, context) in contexts)
            checks[id] = await RunPreconditionsAsync(context);
        return checks;
    }

    private async Task<AgencyPublishCheck> RunPreconditionsAsync(AgencyPublishContext context)
    {
        var check = new AgencyPublishCheck();
        // Every rule runs in registration order against the same check object, with no early exit
        // when one reports a problem.
        foreach (var rule in _preconditions)
            await rule.EvaluateAsync(context, check);
        return check;
    }

}

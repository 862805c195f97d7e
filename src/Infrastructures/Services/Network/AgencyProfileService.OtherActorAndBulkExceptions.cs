/*
 * Lists agency profiles for an actor and bulk-adds a dated hour exception to many profiles.
 * GetForActorAsync resolves the actor's scope first. Actors without tenant access get nearby
 * public map points around their location. Tenant actors get their tenant's profiles, summarised
 * from accepted staff and route data. ApplyExceptionsAsync runs inside the request database's
 * execution strategy: it filters the requested ids, loads the profiles again inside a transaction,
 * checks for conflicting bans, then adds one exception per profile, saves, commits, and only then
 * writes the change request and per-profile audit entries.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Abstracts.Network;
using Lada.Framework.Data.Domains.Network;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService(
    IServiceProvider serviceProvider,
    IHttpContextAccessor httpContextAccessor) : IAgencyProfileService
{
    /// <summary>
    /// Returns one summary per visible profile or map point; which of the two branches runs depends
    /// only on the resolved actor scope.
    /// </summary>
    public async Task<IReadOnlyList<AgencyProfileSummaryModel>> GetForActorAsync(
        AgencyProfileActor actor,
        int? productId,
        int? serviceId,
        double? latitude = null,
        double? longitude = null)
    {
        // Work runs in a fresh async scope disposed when the method returns, so the resolver,
        // route query and scoped IAgencyProfileService all share that scope's services.
        await using var scopedServices = serviceProvider.CreateAsyncScope();
        var access = new AgencyAccessResolver(scopedServices.ServiceProvider);
        var scope = await access.ResolveActorScopeAsync(actor);

        // The same route query feeds both branches: the public branch filters it by product and
        // service, while the tenant branch loads all of its rows and filters them per profile in
        // memory.
        var routes = AgencyRouteQuery.AuthoritativeRoutes(scopedServices.ServiceProvider);

        // Missing tenant access or a null tenant id both fall to the location-based public
        // listing.
        if (!scope.HasTenantAccess || scope.TenantId is null)
        {
            // The location comes from the identity or from the latitude/longitude arguments; if
            // neither yields one, the actor cannot be served and an AgencyProfileAccessException
            // is thrown.
            var location = AgencyScopeResolver.ResolveUserLocation(actor.Identity, latitude, longitude);
            if (location is null)
            {
                throw new AgencyProfileAccessException("Жақын агенттерді көру үшін thin token ішіндегі ListenMe локациясы немесе latitude/longitude query параметрлері қажет.");
            }

            // Holds the id of the first route matching both the requested product and service, or
            // null when there is none; only whether it has a value is used below.
            var usingRoute = await routes
                .Where(x => x.ProductCode == productId && x.ServiceCode == serviceId)
                .Select(x => (int?)x.Id)
                .FirstOrDefaultAsync();
            // With a matching route, 500 is passed and the product/service filters are dropped;
            // without one, 100 is passed along with both filters.
            var publicPoints = await GetPublicMapPointsAsync(
                location.Value.Latitude,
                location.Value.Longitude,
                usingRoute.HasValue ? 500 : 100,
                productId: usingRoute.HasValue ? null : productId,
                serviceId: usingRoute.HasValue ? null : serviceId);

            // Points map one-to-one to summaries; product and service codes are echoed back only
            // when a route matched, and a point is selectable only when its staff count is above
            // zero.
            return publicPoints
                .Select(point => new AgencyProfileSummaryModel
                {
                    AgencyProfileId = point.AgencyProfileId,
                    Type = point.Type,
                    Region = point.Region,
                    Province = point.Province,
                    Room = point.Room,
                    City = point.City,
                    Street = point.Street,
                    Building = point.Building,
                    Postal = point.Postal,
                    Latitude = point.Latitude,
                    Longitude = point.Longitude,
                    ProductCode = usingRoute.HasValue ? productId : null,
                    ServiceCode = usingRoute.HasValue ? serviceId : null,
                    RolesSummary = point.Roles.Count == 0 ? null : string.Join(", ", point.Roles),
                    ProductNamesSummary = point.CatalogCodes.Count == 0 ? null : point.CatalogCodes.Join("#", false),
                    IsSelectable = point.StaffCount > 0
                })
                .ToList();
        }

        // Tenant branch: the scoped service's profile query is limited to the actor's tenant.
        var profilesQuery = scopedServices.ServiceProvider
            .GetRequiredService<IAgencyProfileService>()
            .GetProfilesQuery()
            .Where(profile => profile.TenantId == scope.TenantId);

        // An actor bound to a single profile sees only that profile.
        if (scope.AgencyProfileId is { } actorProfileId)
        {
            profilesQuery = profilesQuery.Where(profile => profile.Id == actorProfileId);
        }

        var profiles = await profilesQuery.ToListAsync();
        var profileIds = profiles.Select(profile => profile.Id).ToList();

        // Loads only accepted, active, non-deleted staff of the loaded profiles, projected to the
        // four fields the summaries need; a scope tenant of 0 or a null scope profile disables the
        // matching check.
        var staffs = await scopedServices.ServiceProvider
            .GetRequiredService<IAgencyProfileService>()
            .GetStaffs()
            .Where(staff => !staff.IsDeleted &&
                            staff.IsActive &&
                            staff.AcceptState == AcceptStates.Accepted &&
                            profileIds.Contains(staff.AgencyProfileId) &&
                            (staff.TenantId == scope.TenantId || scope.TenantId == 0) &&
                            (staff.AgencyProfileId == scope.AgencyProfileId || scope.AgencyProfileId == null))
            .Select(staff => new
            {
                staff.AgencyProfileId,
                staff.Role,
                staff.CatalogCode,
                staff.ServiceCode
            })
            .ToListAsync();

        // Every route the query yields is loaded once, projected to the fields used by
        // describeRoutes and the product fallback.
        var activeRoutes = await routes
            .Select(route => new
            {
                route.AgencyProfileId,
                route.ProductCode,
                route.ServiceCode,
                route.Role,
                route.Note,
                route.Weight
            })
            .ToListAsync();
        // Product names keyed by product code, used to label route lines.
        var productNames = await AgencyCatalogLocalized.ProductNames(scopedServices.ServiceProvider);
        // Builds one line per route, lightest Weight first, as "name · role" plus " · note" when
        // the note is not blank; an unnamed product shows as "#" and its code, and an empty input
        // gives null. Example: weights 3 and 1 list the weight-1 route first.
        Func<IEnumerable<(int ProductCode, AgencyRouteRole Role, string? Note, int Weight)>, string?> describeRoutes = items =>
        {
            var lines = items
                .OrderBy(i => i.Weight)
                .Select(i => $"{productNames.GetValueOrDefault(i.ProductCode) ?? "#" + i.ProductCode} · {Describe(i.Role)}{(string.IsNullOrWhiteSpace(i.Note) ? string.Empty : " · " + i.Note)}")
                .ToList();
            return lines.Count != 0 ? string.Join("\n", lines) : null;
        };

        return profiles
            .Select(profile =>
            {
                // Staff rows for this profile only; the roles and the product choice below are
                // derived from them.
                var profileStaffs = staffs
                    .Where(staff => staff.AgencyProfileId == profile.Id)
                    .ToList();
                // Distinct roles sorted, so both the summary text and the default-product search
                // follow a stable order.
                var roles = profileStaffs
                    .Select(staff => staff.Role)
                    .Distinct()
                    .OrderBy(role => role)
                    .ToList();
                // The caller's productId wins; otherwise the first default catalog code of the
                // sorted roles that some staff of this profile actually holds. Example: defaults
                // [10, 11] for the first role and staff holding only 11 give 11; no match gives
                // null.
                var selectedProductId = productId ?? roles
                    .SelectMany(role => AgencyStaffCatalog.DefaultsFor(role).Select(x => (int?)x.CatalogCode))
                    .FirstOrDefault(code => profileStaffs.Any(y => y.CatalogCode == code));

                // The profile's routes, narrowed to the requested product and service when those
                // are given.
                var profileRoutes = activeRoutes
                    .Where(x => x.AgencyProfileId == profile.Id)
                    .Where(x => (productId is null || x.ProductCode == productId.Value) &&
                                (serviceId is null || x.ServiceCode == serviceId.Value))
                    .Select(x => (x.ProductCode, x.Role, x.Note, x.Weight))
                    .ToList();
                var routesSummary = describeRoutes(profileRoutes);
                // With no route lines and no product chosen, the summary lists each role's default
                // catalog codes as "#code · main role", without duplicates, or null if there are
                // none.
                if (routesSummary is null && selectedProductId is null)
                {
                    var defaults = roles
                        .SelectMany(role => AgencyStaffCatalog.DefaultsFor(role).Select(x => x.CatalogCode))
                        .Distinct()
                        .Select(code => $"#{code} · {Describe(AgencyStaffCatalog.MainRoleFor(code))}")
                        .ToList();
                    routesSummary = defaults.Count == 0 ? null : string.Join("\n", defaults);
                }

                // In this branch every profile is selectable, ServiceCode stays null, and
                // ProductCode falls back to the lightest-weight route's product when none was
                // selected.
                return new AgencyProfileSummaryModel
                {
                    AgencyProfileId = profile.Id,
                    Type = profile.AddressType,
                    Region = profile.Region,
                    Province = profile.Province,
                    Room = profile.Room,
                    City = profile.City,
                    Street = profile.Street,
                    Building = profile.Building,
                    Postal = profile.Postal,
                    Latitude = profile.Latitude,
                    Longitude = profile.Longitude,
                    ProductCode = selectedProductId ?? profileRoutes.OrderBy(x => x.Weight).Select(x => (int?)x.ProductCode).FirstOrDefault(),
                    ServiceCode = null,
                    RolesSummary = roles.Count == 0 ? null : string.Join(", ", roles),
                    ProductNamesSummary = routesSummary,
                    IsSelectable = true
                };
            })
            .OrderBy(profile => profile.Type)
            .ThenBy(profile => profile.Postal)
            .ToList();
    }

    /// <summary>
    /// Returns a failure result for validation problems and rethrows other exceptions after rolling
    /// back; on success it reports updated, skipped and per-profile items.
    /// </summary>
    public Task<AgencyProfileResult<AgencyBulkExceptionResult>> ApplyExceptionsAsync(
        AgencyProfileActor actor,
        AgencyHourExceptionBulkModel model)
    {
        // The whole body runs inside ExecuteAsync, so a retry repeats every step, including
        // reading the scope and reloading profiles from a freshly fetched context.
        var strategy = AgencyRouteQuery.RequestDb(serviceProvider).Database.CreateExecutionStrategy();
        return strategy.ExecuteAsync(async () =>
        {
            var db = AgencyRouteQuery.RequestDb(serviceProvider);
            var access = new AgencyAccessResolver(serviceProvider);
            var scope = await access.ResolveActorScopeAsync(actor);
            // Only positive, distinct ids count; a null or empty list fails before any query runs.
            var targetProfileIds = (model.AgencyProfileIds ?? [])
                .Where(x => x > 0)
                .Distinct()
                .ToList();
            if (targetProfileIds.Count == 0)
            {
                return AgencyProfileResult<AgencyBulkExceptionResult>.Fail("Арнайы күн үшін кемінде бір агент профилін таңдаңыз.");
            }

            // All profiles the actor may touch: accepted, not deleted, and in the actor's tenant,
            // with a scope tenant of 0 meaning any tenant.
            var allProfiles = await serviceProvider.GetRequiredService<IAgencyProfileService>()
                .GetProfilesQuery()
                .Where(x => !x.IsDeleted &&
                            x.AcceptState == AcceptStates.Accepted &&
                            (scope.TenantId == 0 || x.TenantId == scope.TenantId))
                .Select(x => new { x.Id, x.AddressType })
                .ToListAsync();
            var allIds = allProfiles.Select(x => x.Id).ToHashSet();
            // A zone filter of 0 keeps the requested ids; any other value replaces them with every
            // visible profile whose AddressType, cast to sbyte, equals the filter.
            var filtered = model.FilterZoneType == 0
                ? targetProfileIds
                : allProfiles.Where(x => (sbyte)x.AddressType == model.FilterZoneType).Select(x => x.Id).ToList();
            var excluded = (model.ExcludedProfileIds ?? []).ToHashSet();
            // Example: requested [1,2,3], excluded {2}, visible {1,2} and no zone filter give
            // targets [1] and skipped [2,3], so excluded and invisible ids are reported together.
            var targets = filtered.Where(x => !excluded.Contains(x)).Intersect(allIds).ToList();
            var skipped = targetProfileIds.Intersect(excluded).Concat(targetProfileIds.Except(targets)).Distinct().ToList();
            if (targets.Count == 0)
            {
                return AgencyProfileResult<AgencyBulkExceptionResult>.Fail("Таңдалған агенттер фильтр бойынша қолжетімді емес.");
            }

            List<AgencyProfile> profiles;
            var beforeCounts = new List<(int Id, string State)>();
            // Pre-check in chunks of 1000 ids; every profile found adds one entry, and only the
            // entry count is compared with targets below.
            foreach (var chunk in targets.Chunk(1000))
            {
                profiles = await serviceProvider.GetRequiredService<IAgencyProfileService>()
                    .GetProfilesQuery()
                    .Where(x => chunk.Contains(x.Id) &&
                                !x.IsDeleted &&
                                x.AcceptState == AcceptStates.Accepted &&
                                (scope.TenantId == 0 || x.TenantId == scope.TenantId))
                    .Include(x => x.HourExceptions!.Where(y => y.IsActive && y.ExceptionDate.Date == model.ExceptionDate.Date))
                    .ToListAsync();
                beforeCounts.AddRange(profiles.Select(x => (x.Id, "{}")));
            }
            if (beforeCounts.Count != targets.Count)
            {
                return AgencyProfileResult<AgencyBulkExceptionResult>.Fail("Агент күн санын қайта тексеріңіз.");
            }

            // The transaction covers every chunk; the save and commit happen only after all chunks
            // pass their checks.
            using var tx = await db.Database.BeginTransactionAsync();
            // Per profile: the profile, its existing active exceptions on that date, two empty
            // lists, and the new exception once it has been added, otherwise null.
            var changed = new List<System.ValueTuple<AgencyProfile, List<AgencyHourException>, List<AgencyHourException>, List<AgencyHourException>, object>>();
            try {
                // Each chunk is reloaded inside the transaction, so a profile deleted or rejected
                // since the pre-check changes the count and rolls everything back.
                foreach (var chunk in targets.Chunk(1000))
                {
                    profiles = await serviceProvider.GetRequiredService<IAgencyProfileService>()
                        .GetProfilesQuery()
                        .Where(x => chunk.Contains(x.Id) &&
                                    !x.IsDeleted &&
                                    x.AcceptState == AcceptStates.Accepted &&
                                    (scope.TenantId == 0 || x.TenantId == scope.TenantId))
                        .Include(x => x.HourExceptions!.Where(y => y.IsActive && y.ExceptionDate.Date == model.ExceptionDate.Date))
                        .ToListAsync();
                    if (profiles.Count != chunk.Length)
                    {
                        await tx.RollbackAsync();
                        return AgencyProfileResult<AgencyBulkExceptionResult>.Fail("Агент күн санын қайта тексеріңіз.");
                    }
                    foreach (var profile in profiles)
                    {
                        // A profile with an open-ended Ban on that date accepts only another Ban
                        // with an end time. Example: requesting a non-Ban type, or a Ban without
                        // BanEndTime, rolls back, clears tracked entities and fails.
                        if (profile.HourExceptions!.Any(x => x.ExceptionType == AgencyHourExceptionType.Ban && !x.BanEndTime.HasValue) &&
                            (model.ExceptionType != AgencyHourExceptionType.Ban || model.BanEndTime is null))
                        {
                            await tx.RollbackAsync();
                            db.ChangeTracker.Clear();
                            return AgencyProfileResult<AgencyBulkExceptionResult>.Fail("Аралық жабық күнді қайта тексеріңіз.");
                        }
                        changed.Add((profile, profile.HourExceptions!.ToList(), [], [], null!));
                    }
                    // One new exception per loaded profile, dated to the day; ReasonKk passes
                    // through AgencyHourValidator.Required, with null replaced by an empty string.
                    var added = profiles.Select(profile => new AgencyHourException
                    {
                        TenantId = profile.TenantId, AgencyProfileId = profile.Id,
                        ProductCode = model.ProductCode, ExceptionDate = model.ExceptionDate.Date,
                        ExceptionType = model.ExceptionType, ReasonKk = AgencyHourValidator.Required(model.ReasonKk ?? string.Empty),
                        ReasonKaaZ = model.ReasonKaaZ, ReasonEn = model.ReasonEn, BanExceptionStatus = model.BanExceptionStatus,
                        BanEndTime = model.BanEndTime,
                        CreatedByUserId = actor.UserId
                    }).ToList();
                    if (added.Count > 0)
                    {
                        await serviceProvider.GetRequiredService<IAgencyHourExceptionService>().AddRangeAsync(added);
                        // Keyed by profile id, which is unique here because the target ids are
                        // distinct; each matching changed entry receives its new exception as
                        // Item5.
                        var map = added.ToDictionary(x => x.AgencyProfileId);
                        for (var i = 0; i < changed.Count; i++) if (map.TryGetValue(changed[i].Item1.Id, out var exception)) changed[i] = (changed[i].Item1, changed[i].Item2, changed[i].Item3, changed[i].Item4, (object)exception);
                    }
                }
                // Saving before the commit makes the new rows part of the transaction.
                await db.SaveChangesAsync();
                await tx.CommitAsync();
                // The change request reuses the incoming Idempotency-Key header when one is
                // present, otherwise null.
                var changeService = new AgencyRouteChangeService(db, actor, scope, httpContextAccessor.HttpContext?.Request.Headers["Idempotency-Key"].FirstOrDefault());
                // Drafts are built from every AgencyProfile tracked by this context, one per
                // profile; the draft ProductCode is -1 for Store addresses and the profile id
                // otherwise.
                var request = changeService.CreateRequest("hour.bulk", "Агенттер сағат жұмысына күн ерекшелігін ұжымдық қолданамын.", db.Set<AgencyProfile>().Local.Select(x => new AgencyRouteDraft { TenantId = x.TenantId, AgencyProfileId = x.Id, RouteKey = "hour", ProductCode = x.AddressType == AddressTypes.Store ? -1 : x.Id, ActorProductCode = model.ProductCode }).ToList());
                var before = new { exceptionDate = model.ExceptionDate.ToString("yyyy-MM-dd"), type = (int)model.ExceptionType };
                var after = new { exceptionDate = model.ExceptionDate.ToString("yyyy-MM-dd"), type = (int)model.ExceptionType, reason = model.ReasonKk };
                await changeService.PreviewAndSetAsync(request, "Агенттер сағат жұмысына күн ерекшелігін ұжымдық қолданамын.", before, after);
                var service = serviceProvider.GetRequiredService<IAgencyProfileService>();
                // One audit entry per changed profile; the exception id is read from the new
                // exception's Id through ScalarInt with 0 as default, and the audit's before value
                // is the entry's fourth item.
                foreach (var item in changed)
                {
                    var itemAfter = new
                    {
                        exceptionDate = model.ExceptionDate.ToString("yyyy-MM-dd"),
                        type = (int)model.ExceptionType,
                        reason = model.ReasonKk,
                        exceptionId = item.Item5 is null ? (int?)null : AgencyRouteQuery.ScalarInt(item.Item5, "Id", 0)
                    };
                    await service.RecordAuditAsync(actor, "hourExceptions", (int)model.ExceptionType,
                        before: new { item.Item4 }, after: new { items = new[] { itemAfter } });
                }
                // BanEndTime in each item comes from the first entry of that profile's
                // HourExceptions collection, formatted with ToString.
                return AgencyProfileResult<AgencyBulkExceptionResult>.Ok(new AgencyBulkExceptionResult
                {
                    Updated = changed.Count, RequestId = request?.Id, Skipped = skipped.Count, SkippedProfileIds = skipped,
                    Items = changed.Select(x => new AgencyBulkExceptionItemResult { AgencyProfileId = x.Item1.Id,
                        ExceptionDate = model.ExceptionDate.ToString("yyyy-MM-dd"), BanEndTime = x.Item1.HourExceptions!.FirstOrDefault()?.BanEndTime?.ToString() }).ToList()
                }, "Таңдалған барлық агенттерге күн ерекшелігі қосылды.");
            }
            catch { await tx.RollbackAsync(); throw; }
        });
    }
}

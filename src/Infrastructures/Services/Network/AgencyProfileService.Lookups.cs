/*
 * Builds, in one call, the option lists an agency profile editor needs. After the caller's scope
 * is resolved and checked, it reads locations, categories and agencies through the repositories
 * and turns several enums into options. It also parses a config flag for public pages and resolves
 * city names for route service pages with a second query keyed by the collected ids. Agencies that
 * still lack a profile are listed only when the scope holds the update role.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Microsoft.EntityFrameworkCore;
using AgencyEnum = Lada.Framework.Data.Domains.Categories.AgencyType;
using CmsContentType = Lada.Framework.Data.Enums.ContentType;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    public async Task<AgencyProfileResult<AgencyProfileLookups>> Lookups(AgencyProfileActor actor)
    {
        var scope = await _scopeResolver.ResolveAsync(actor.UserId);
        // The scope check comes before any repository read, so every query below runs only after
        // it.
        scope.EnsureAny();

        var lookups = new AgencyProfileLookups();

        lookups.Provinces = await _locationRepo.Query()
            .Where(CmsOptionalLink.IsRouteCity)
            .OrderBy(l => l.Name)
            .Select(l => new AgencyLookupOption { Id = l.Id, Name = l.Name })
            .ToListAsync();

        lookups.GoodsTypes = await _categoryRepo.Query()
            .Where(c => c.ContentType == CmsContentType.GoodsType)
            .OrderBy(c => c.Name)
            .Select(c => new AgencyLookupOption { Id = c.Id, Name = c.Name })
            .ToListAsync();

        lookups.Regions = await _agencyRepo.Query()
            .Where(a => a.AgencyType == AgencyEnum.Region)
            .OrderBy(a => a.Name)
            .Select(a => new AgencyLookupOption { Id = a.Id, Name = a.Name ?? string.Empty })
            .ToListAsync();

        // Only these two agency types are offered, using the enum's integer value as the Id;
        // Region agencies are listed separately in Regions above.
        lookups.AgencyTypes = new[] { AgencyEnum.Agency, AgencyEnum.Companycontrol }
            .Select(t => new AgencyLookupOption { Id = (int)t, Name = Describe(t) }).ToList();
        lookups.PublishStatuses = EnumOptions<AgencyPublishStatus>();
        lookups.RouteRoles = EnumOptions<AgencyRouteRole>();
        lookups.FieldGroups = EnumOptions<AgencyFieldGroup>();

        var publicEnabled = await _appConfig.GetConfigValueAsync(ConfigPublicEnabled);
        // A missing or unparseable config value yields false, and only a string that bool.TryParse
        // reads as true, such as "true" or "True", turns public pages on.
        lookups.PublicPagesEnabled = bool.TryParse(publicEnabled, out var parsed) && parsed;

        var pages = await ServicePagesQuery().ToListAsync();
        // Both route ends of every page are gathered, with nulls dropped and duplicates removed,
        // so one location query serves all pages instead of one query per page.
        var cityIds = pages
            .SelectMany(p => new int?[] { p.RouteFromCityId, p.RouteToCityId })
            .Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToArray();
        var cityNames = await _locationRepo.Query().Where(l => cityIds.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToDictionaryAsync(l => l.Id, l => l.Name);
        lookups.RoutePages = pages.OrderBy(p => p.Name)
            .Select(p => new AgencyRoutePageOption
            {
                Id = p.ProductId,
                Name = p.Name,
                Slug = p.Slug,
                RouteFromCity = p.RouteFromCityId is { } f && cityNames.TryGetValue(f, out var fs) ? fs : null,
                RouteToCity = p.RouteToCityId is { } tc && cityNames.TryGetValue(tc, out var ts) ? ts : null,
            }).ToList();

        if (scope.HasRole("AgencyProfile.Update"))
        {
            // Only agency ids are loaded, and the Contains filter below then runs in memory over
            // this list.
            var withProfile = await _profileRepo.Query().Select(p => p.AgencyId).ToListAsync();
            var all = await _agencyRepo.Query()
                .Where(CmsOptionalLink.IsLinkableAgency)
                .OrderBy(a => a.Name)
                .Select(a => new { a.Id, a.Code, a.Name, a.AgencyType })
                .ToListAsync();
            // An agency appears here only when no profile row references its id.
            lookups.AgenciesWithoutProfile = all.Where(a => !withProfile.Contains(a.Id))
                .Select(a => new AgencyWithoutProfileOption
                {
                    Id = a.Id, Code = a.Code ?? string.Empty, Name = a.Name ?? string.Empty,
                    AgencyType = a.AgencyType,
                    SuggestedDisplayName = AgencyProfileNaming.SuggestDisplayName(a.Name, a.Code),
                }).ToList();
        }

        return AgencyProfileResult<AgencyProfileLookups>.Ok(lookups);
    }
}

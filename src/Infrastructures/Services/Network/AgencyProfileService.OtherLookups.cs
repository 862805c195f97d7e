/*
 * Builds option lists for the agency profile editor and checks profile update requests.
 * GetLookupsAsync reads agencies, products and cities through the shared _db context and the
 * _agencies service. It narrows agencies and products with a trimmed, lowercased keyword, then
 * returns them together with every member of three agency role enums. AgencyChangeIssuesAsync does
 * not throw on bad input. Instead it gathers field-level issues into one list for the caller, and
 * it reads tags from the database only when the request sends TagIds.
 */
using System.Text.Json;
using Lada.Framework.Data.Contexts;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Base.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Common;
using Soldevel.BackEnd.Infrastructures.DTO.Filters.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Dtos.Common;
using Soldevel.BackEnd.Infrastructures.Services.Catalog;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class AgencyProfileService : IAgencyProfileService
{
    public async Task<AgencyProfileResult<AgencyProfileLookups>> GetLookupsAsync(string? keyword = null)
    {
        // A null keyword stays null, which later turns off the product name filter.
        var kw = keyword?.Trim().ToLower();
        // These are the agency IDs that already have a profile. Any such agency is dropped from
        // the choices below, so fewer than 30 agencies can come back.
        var withProfile = await _db.AgencyProfiles.AsNoTracking().Select(p => p.AgencyId).ToListAsync();
        var agencies = (await _agencies.GetPageAsync(1, 30, kw))
            .Items.Where(a => !withProfile.Contains(a.Id))
            .Select(a => new LookupRef<int> { Id = a.Id, Name = a.Name })
            .ToList();

        // Keeps up to 40 active products, ordered by name, whose lowercased name contains the
        // keyword; only their IDs are kept here.
        var products = await _db.Products
            .AsNoTracking()
            .Where(p => p.Status == EntityStatus.Active && (kw == null || p.Name.ToLower().Contains(kw)))
            .OrderBy(p => p.Name)
            .Take(40)
            .Select(p => p.Id)
            .ToArrayAsync();
        var routeCities = await _db.Products
            .AsNoTracking()
            .Where(p => products.Contains(p.Id))
            .Select(p => new { p.RouteFromCityId, p.RouteToCityId })
            .ToListAsync();
        // Both ends of each route are merged and duplicates are dropped, so a city shared by
        // several routes is looked up once.
        var cityIds = routeCities
            .SelectMany(p => new[] { p.RouteFromCityId, p.RouteToCityId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToArray();
        // Skips the database call when no selected product has a route city.
        var cityNames = cityIds.Length == 0
            ? new Dictionary<int, string>()
            : await _db.CityProvinces
                .AsNoTracking()
                .Where(c => cityIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, c => c.Name);
        var rows = await _db.Products
            .AsNoTracking()
            .Where(p => products.Contains(p.Id))
            .Select(p => new AgencyServicePageRow
            {
                ProductId = p.Id, Name = p.Name, Slug = p.ProductUrl, RouteFromCityId = p.RouteFromCityId,
                RouteToCityId = p.RouteToCityId
            })
            .ToListAsync();

        // Each route's city names come from cityNames. A name stays null when the city ID is null
        // or was not found among the loaded cities.
        var lookups = new AgencyProfileLookups
        {
            Agencies = agencies,
            StaffRoles = Enum.GetValues<AgencyStaffRole>().Select(EnumRef).ToList(),
            RouteRoles = Enum.GetValues<AgencyRouteRole>().Select(EnumRef).ToList(),
            MediaRoles = Enum.GetValues<AgencyMediaRole>().Select(EnumRef).ToList(),
            Routes = rows.Select(p => new AgencyRoutePageOption
            {
                ProductId = p.ProductId,
                Name = p.Name ?? string.Empty,
                Slug = p.Slug ?? string.Empty,
                RouteFromCityId = p.RouteFromCityId,
                RouteFromCityName =
                    p.RouteFromCityId is int a ? cityNames.GetValueOrDefault(a) : null,
                RouteToCityId = p.RouteToCityId,
                RouteToCityName = p.RouteToCityId is int b ? cityNames.GetValueOrDefault(b) : null
            }).ToList()
        };
        return new AgencyProfileResult<AgencyProfileLookups> { Success = true, Entity = lookups };
    }

    private async Task<List<AgencyProfileService.Issue>> AgencyChangeIssuesAsync(AgencyProfile profile, UpdateAgencyProfileRequest request)
    {
        var issues = new List<AgencyProfileService.Issue>();
        var agencyId = profile.AgencyId;
        // Lengths are checked on the raw, untrimmed value, and a null value is not checked at all.
        CheckMaxLength("DisplayName", request.DisplayName, 200);
        CheckMaxLength("PausedMessage", request.PausedMessage, 180);
        if (request.TagIds != null)
        {
            // Duplicates are removed first so that, for example, TagIds [3, 3, 5] is compared as
            // two IDs. If only tag 3 is active and belongs to this agency, 1 found against 2
            // requested adds an issue.
            var ids = request.TagIds.Distinct().ToList();
            var tags = await _db.AgencyTags.Where(t => t.AgencyId == agencyId && ids.Contains(t.Id) && t.Status == EntityStatus.Active).ToListAsync();
            if (tags.Count != ids.Count)
                issues.Add(new AgencyProfileService.Issue("VALIDATION_ERROR", "TagIds", "Mot hoac nhieu tag khong thuoc agency nay."));
        }
        // When FaqPairs is null, the null count compares as false, so no issue is added.
        if (request.FaqPairs?.Count > 8)
            issues.Add(new AgencyProfileService.Issue("VALIDATION_ERROR", "Faq", "FAQ toi da 8 cap hoi dap."));
        // The whitespace checks run first, so Trim is reached only on non-null text. After
        // trimming, a question may be at most 200 characters and an answer at most 800.
        if (request.FaqPairs != null && request.FaqPairs.Any(f => string.IsNullOrWhiteSpace(f.Question) || f.Question.Trim().Length > 200 || string.IsNullOrWhiteSpace(f.Answer) || f.Answer.Trim().Length > 800))
            issues.Add(new AgencyProfileService.Issue("VALIDATION_ERROR", "Faq", "FAQ can co cau hoi/tra loi trong va khong qua gioi han do dai."));
        return issues;

        // This local helper appends to the enclosing issues list rather than returning a result.
        void CheckMaxLength(string field, string? value, int max)
        {
            if (value != null && value.Length > max)
                issues.Add(new AgencyProfileService.Issue("VALIDATION_ERROR", field, $"{field} tối đa {max} ký tự."));
        }
    }
}

/*
 * Returns up to 20 active staff or agency users whose full name or user name contains the keyword,
 * for a picker. Results are limited by the actor's publisher scope. Matches are read as a light
 * projection, and agency names come from one batched query. The agency tree is loaded once and
 * used to find each user's Tun and SubSite ancestor names, and each user type is mapped to two
 * display labels.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public partial class InternalNewsAdminService : IInternalNewsAdminService
    {
        public async Task<List<InternalNewsUserOptionItem>> GetUserOptionsAsync(string? keyword, InternalNewsActor actor)
        {
            var k = keyword?.Trim();
            // Keywords shorter than two characters after trimming return an empty list without
            // touching the database.
            if (string.IsNullOrEmpty(k) || k.Length < 2)
                return new List<InternalNewsUserOptionItem>();

            var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
            // Actors without manage rights get an empty list rather than an error.
            if (!scope.CanManage)
                return new List<InternalNewsUserOptionItem>();

            var now = DateTimeHelper.CurrentTime();
            var query = _users.Query()
                .Where(u =>
                    (u.UserType == UserType.Staff || u.UserType == UserType.Agency)
                    && (u.LockoutEnd == null || u.LockoutEnd <= now)
                    && (u.FullName.Contains(k) || u.UserName.Contains(k)));

            if (!scope.CanPublishAll)
            {
                // Ids are cast to int? so Contains compares against the nullable AgencyId; users
                // with no agency are therefore excluded for scoped actors.
                var ids = scope.ManageableAgencyIds.Select(id => (int?)id).ToList();
                query = query.Where(u => ids.Contains(u.AgencyId));
            }

            var users = await query.OrderBy(u => u.FullName).Take(20).Select(u => new
            {
                u.Id,
                u.FullName,
                u.UserName,
                u.AgencyId,
                u.UserType
            }).ToListAsync();

            // Users in agencies 5, 5 and 7 yield [5, 7], so each agency name is fetched once.
            var agencyIds = users.Where(u => u.AgencyId.HasValue).Select(u => u.AgencyId!.Value).Distinct().ToList();
            var agencies = await _agencies.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => new { a.Id, a.Name })
                .ToListAsync();
            var dict = agencies.ToDictionary(a => a.Id, a => a.Name);

            AgencyTree? tree = null;
            // The tree load is skipped when the search found no users.
            if (users.Count > 0)
                tree = await _contexts.LoadAgencyTreeAsync();

            return users.Select(u =>
            {
                var agencyName = u.AgencyId.HasValue && dict.TryGetValue(u.AgencyId.Value, out var n) ? n : null;
                var userType = (UserType)u.UserType;
                string? tunName = null;
                string? ssName = null;
                if (u.AgencyId.HasValue && tree != null)
                {
                    // The null-conditional leaves the name null when no ancestor of that type is
                    // found.
                    tunName = FindParentOfType(tree, u.AgencyId.Value, AgencyType.Tun)?.Name;
                    ssName = FindParentOfType(tree, u.AgencyId.Value, AgencyType.SubSite)?.Name;
                }

                // Unrecognised user types get their own first label but share the second label
                // with Agency.
                var (userTypeLabel, typeLabel) = userType switch
                {
                    UserType.Staff => ("Cəmiyyət işçisi", "Ştatdan kənar"),
                    UserType.Agency => ("Qurum işçisi", "Ştatlı"),
                    _ => ("Növü məlum deyil", "Ştatlı")
                };

                return new InternalNewsUserOptionItem
                {
                    Id = u.Id,
                    FullName = u.FullName,
                    UserName = u.UserName,
                    UserType = u.UserType,
                    UserTypeLabel = userTypeLabel,
                    TypeLabel = typeLabel,
                    AgencyName = agencyName,
                    TunName = tunName,
                    SubSiteName = ssName
                };
            }).ToList();
        }
    }
}

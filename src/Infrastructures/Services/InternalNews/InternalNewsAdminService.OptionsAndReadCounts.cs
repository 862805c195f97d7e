/*
 * Builds the audience choices a news publisher may pick from, and adds author names and read
 * counts to admin list rows. GetAudienceOptionsAsync loads the actor's publisher scope once and
 * uses its flags to decide which agency, permission and agency-type lists to fill.
 * FillAuthorsAndReadsAsync changes the passed rows in place, using one name lookup and one grouped
 * read-count query.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public partial class InternalNewsAdminService : IInternalNewsAdminService
    {
        public async Task<InternalNewsAudienceOptionsItem> GetAudienceOptionsAsync(InternalNewsActor actor)
        {
            // Every branch below depends on this scope, so it is loaded once per call.
            var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
            var options = new InternalNewsAudienceOptionsItem
            {
                CanPublishAll = scope.CanPublishAll,
                CanChooseScope = scope.CanChooseAudienceScope,
                ForcedScope = scope.CanChooseAudienceScope ? null : scope.EffectiveAudienceScope()
            };
            // Actors who cannot manage get only the three flags; the agency, permission and type
            // lists are left unset here.
            if (scope.CanManage)
            {
                var query = _agencies.Query();
                if (!scope.CanPublishAll)
                {
                    // The ids are copied into a list so the Contains below can be translated into
                    // an SQL IN filter.
                    var ids = scope.ManageableAgencyIds.ToList();
                    query = query.Where(a => ids.Contains(a.Id));
                }
                // The database returns only four columns, sorted by name; IsFranchise is worked
                // out in memory after ToListAsync, because IsLadaAgency is a C# method.
                options.Agencies = (await query.OrderBy(a => a.Name)
                    .Select(a => new
                    {
                        a.Id,
                        a.Name,
                        a.ParentId,
                        a.AgencyType
                    }).ToListAsync())
                    .Select(a => new InternalNewsAgencyOptionItem
                    {
                        Id = a.Id,
                        Name = a.Name,
                        ParentId = a.ParentId,
                        AgencyType = (int)a.AgencyType,
                        IsFranchise = !InternalNewsVisibilityResolver.IsLadaAgency(a.AgencyType)
                    }).ToList();
                // Only actors who can publish to everyone get the permission and agency-type
                // lists; a restricted manager sees just their own agencies.
                if (scope.CanPublishAll)
                {
                    options.Permissions = await _permissions.Query().Where(p => p.IsActive)
                        .OrderBy(p => p.Name)
                        .Select(p => new InternalNewsOptionItem { Id = p.Id, Name = p.Name })
                        .ToListAsync();
                    // This adds one entry for each defined AgencyType value, with no database
                    // query.
                    options.AgencyTypes = Enum.GetValues<AgencyType>().Select(t => new InternalNewsAgencyTypeOptionItem
                    {
                        Id = (int)t,
                        Name = AgencyTypeLabel(t),
                        IsFranchise = !InternalNewsVisibilityResolver.IsLadaAgency(t)
                    }).ToList();
                }
            }
            return options;
        }

        /// <summary>
        /// Attaches per-row reader display data for admins: author username and a live read count.
        /// </summary>
        public async Task FillAuthorsAndReadsAsync(IEnumerable<InternalNewsAdminListItem> items)
        {
            var list = items.ToList();
            // An empty input returns before both queries run.
            if (list.Count == 0) return;
            var names = await AuthorNamesAsync(list.Select(i => i.AuthorId));
            var ids = list.Select(i => i.Id).ToList();
            // Only posts that have at least one read come back. For example, with ids [5, 7] and
            // three read rows for post 5, the result is {5: 3}, and post 7 falls to 0 below.
            var counts = await _reads.Query().Where(r => ids.Contains(r.PostId))
                .GroupBy(r => r.PostId)
                .Select(g => new { PostId = g.Key, Count = g.Count() }).ToListAsync();
            foreach (var item in list)
            {
                // An author id with no name found gets an empty string.
                item.AuthorName = names.GetValueOrDefault(item.AuthorId, string.Empty);
                // Derive the live count from InternalNewsRead rows.
                item.ReadCount = counts.FirstOrDefault(r => r.PostId == item.Id)?.Count ?? 0;
            }
        }
    }
}

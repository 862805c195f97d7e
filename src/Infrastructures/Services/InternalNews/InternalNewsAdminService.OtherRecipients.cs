/*
 * Turns a post's audience rows into one flat list of ids. Agency rows expand through the agency
 * tree to the picked agencies and their children. Permission rows add the UserTypeId of each
 * Agency or AreaAgency user linked to an agency on the matching side. Both branches split by
 * InternalNewsVisibilityResolver.IsLadaAgency: LadaOnly keeps Lada agencies and FranchiseOnly
 * keeps the rest. Agency ids come first and user-type ids after, and the list is neither sorted
 * nor deduplicated.
 */
using AutoMapper;
using Lada.Framework.Data.Contracts.InternalNews;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.UnitOfWork.Contracts;
using Soldevel.BackEnd.Commons.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    // Second copy of InternalNewsAdminService.ResolveRecipientsAsync (as AudienceTargetIdsAsync), moved
    // here from InternalNewsAdminService.OptionsAndReadCounts.cs: it is written for another audience model (target types,
    // user-agency links, access types); ResolveRecipientsAsync in .Recipients.cs is the one in the build.
    public partial class InternalNewsAdminService : IInternalNewsAdminService
    {
        public async Task<List<int>> AudienceTargetIdsAsync(InternalNewsAudienceScope audienceScope, IReadOnlyCollection<InternalNewsAudience> audiences)
        {
            // Stays empty when there are no Agency or Permission rows, since other target types
            // are ignored.
            var ids = new List<int>();
            var agencyIds = audiences.Where(a => a.TargetType == InternalNewsAudienceTargetType.Agency).Select(a => a.TargetId).ToList();
            var permissionIds = audiences.Where(a => a.TargetType == InternalNewsAudienceTargetType.Permission).Select(a => a.TargetId).ToList();
            if (agencyIds.Count > 0)
            {
                // The scope filter runs in memory after the load. An agency survives only if its
                // type fits the scope: a Lada agency for LadaOnly, any other for FranchiseOnly.
                var matching = (await _agencies.Query().Where(a => agencyIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.AgencyType })
                    .ToListAsync())
                    .Where(a => (audienceScope == InternalNewsAudienceScope.LadaOnly && InternalNewsVisibilityResolver.IsLadaAgency(a.AgencyType)) ||
                                (audienceScope == InternalNewsAudienceScope.FranchiseOnly && !InternalNewsVisibilityResolver.IsLadaAgency(a.AgencyType)))
                    .Select(a => a.Id);
                var tree = await _agencyService.GetAgenciesTreeAsync();
                // Example: FranchiseOnly with one row for non-Lada agency 5, whose tree children
                // are 8 and 9, gives [5, 8, 9]. A child that is also picked directly is added
                // twice.
                foreach (var parentId in matching)
                {
                    ids.Add(parentId);
                    if (tree.Children.TryGetValue(parentId, out var level1))
                        foreach (var c1 in level1)
                        {
                            ids.Add(c1.Id);
                            if (audienceScope == InternalNewsAudienceScope.Everyone && tree.Children.TryGetValue(c1.Id, out var level2))
                                ids.AddRange(level2.Select(c => c.Id));
                        }
                }
            }
            if (permissionIds.Count > 0)
            {
                var activeUserTypes = new[] { (int)UserType.Agency, (int)UserType.AreaAgency };
                // Reads every user-agency link with both ends present, not just those tied to the
                // picked permissions. It then filters in memory to Agency and AreaAgency users on
                // the scope's side of the split, and links without a UserTypeId drop out.
                var memberIds = (await _userAgencies.Query()
                            .Where(ua => ua.User != null && ua.Agency != null)
                            .Select(ua => new { ua.User!.UserType, ua.User.UserTypeId, ua.Agency!.AgencyType })
                            .ToListAsync())
                                 .Where(ua => activeUserTypes.Contains((int)ua.UserType)
                                           && (ua.UserType == UserType.Agency || ua.UserType == UserType.AreaAgency)
                                           && ((audienceScope == InternalNewsAudienceScope.LadaOnly && InternalNewsVisibilityResolver.IsLadaAgency(ua.AgencyType))
                                               || (audienceScope == InternalNewsAudienceScope.FranchiseOnly && !InternalNewsVisibilityResolver.IsLadaAgency(ua.AgencyType))))
                                 .Select(ua => ua.UserTypeId)
                                 .Where(id => id.HasValue)
                                 .Select(id => id!.Value).ToList();
                // The permission ids only gate this step: members are added only when
                // ViewAllSiteOrders is among them, and other permission values add nothing.
                if (memberIds.Count > 0 && permissionIds.Contains((int)AccessType.ViewAllSiteOrders))
                    ids.AddRange(memberIds);
            }
            return ids;
        }
    }
}

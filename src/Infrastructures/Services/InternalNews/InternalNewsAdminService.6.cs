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
        public async Task<InternalNewsAudienceOptionsItem> AudienceOptionsAsync(InternalNewsActor actor)
        {
            var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
            var options = new InternalNewsAudienceOptionsItem
            {
                CanPublishAll = scope.CanPublishAll,
                CanChooseScope = scope.CanChooseAudienceScope,
                ForcedScope = scope.CanChooseAudienceScope ? null : scope.EffectiveAudienceScope()
            };
            if (scope.CanManage)
            {
                var query = _agencies.Query();
                // Publishers without publish-all rights see only agencies they manage; an empty
                // manageable set gives an empty list, not all agencies.
                if (!scope.CanPublishAll)
                {
                    var ids = scope.ManageableAgencyIds.ToList();
                    query = query.Where(a => ids.Contains(a.Id));
                }
                // Rows are projected to an anonymous type before IsLadaAgency is called, keeping
                // the SQL to four columns and the franchise flag computed client-side.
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
                        AgencyType = (int?)a.AgencyType,
                        IsFranchise = !InternalNewsVisibilityResolver.IsLadaAgency(a.AgencyType)
                    }).ToList();
                // Permissions and agency types are offered only to publish-all publishers, so
                // others leave these options unset.
                if (scope.CanPublishAll)
                {
                    options.Permissions = await _permissions.Query().Where(p => p.IsActive)
                        .OrderBy(p => p.Name)
                        .Select(p => new InternalNewsOptionItem { Id = p.Id, Name = p.Name })
                        .ToListAsync();
                    // Every AgencyType value is listed, so a new enum member appears here without
                    // any other change.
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
        /// Agency targets only count when the scope is LadaOnly or FranchiseOnly, and permission
        /// targets likewise, so any other scope yields an empty list from both branches. The result
        /// may hold duplicates when a selected agency is also a child of another selected agency.
        /// </summary>
        public async Task<List<int>> AudienceTargetIdsAsync(InternalNewsAudienceScope audienceScope, IReadOnlyCollection<InternalNewsAudience> audiences)
        {
            var ids = new List<int>();
            var agencyIds = audiences.Where(a => a.TargetType == InternalNewsAudienceTargetType.Agency).Select(a => a.TargetId).ToList();
            var permissionIds = audiences.Where(a => a.TargetType == InternalNewsAudienceTargetType.Permission).Select(a => a.TargetId).ToList();
            if (agencyIds.Count > 0)
            {
                // The agency type split runs after ToListAsync for the same reason, so only the
                // ids and types of the selected agencies are fetched.
                var matching = (await _agencies.Query().Where(a => agencyIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.AgencyType })
                    .ToListAsync())
                    .Where(a => (audienceScope == InternalNewsAudienceScope.LadaOnly && InternalNewsVisibilityResolver.IsLadaAgency(a.AgencyType)) ||
                                (audienceScope == InternalNewsAudienceScope.FranchiseOnly && !InternalNewsVisibilityResolver.IsLadaAgency(a.AgencyType)))
                    .Select(a => a.Id);
                var tree = await _agencyService.GetAgenciesTreeAsync();
                foreach (var parentId in matching)
                {
                    ids.Add(parentId);
                    if (tree.Children.TryGetValue(parentId, out var level1))
                        foreach (var c1 in level1)
                        {
                            ids.Add(c1.Id);
                            // The second level is added only for Everyone, but the scope filter
                            // above never passes agencies for Everyone, so in practice each match
                            // expands to itself and its direct children only.
                            if (audienceScope == InternalNewsAudienceScope.Everyone && tree.Children.TryGetValue(c1.Id, out var level2))
                                ids.AddRange(level2.Select(c => c.Id));
                        }
                }
            }
            if (permissionIds.Count > 0)
            {
                var activeUserTypes = new[] { (int)UserType.Agency, (int)UserType.AreaAgency };
                // The member query loads every user-agency link with both sides present, and the
                // user type and scope filters run in memory, because IsLadaAgency cannot be
                // translated to SQL.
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
                // Members are added only when the permission targets include ViewAllSiteOrders;
                // any other permission id contributes nothing, even though the member query has
                // already run.
                if (memberIds.Count > 0 && permissionIds.Contains((int)AccessType.ViewAllSiteOrders))
                    ids.AddRange(memberIds);
            }
            return ids;
        }

        /// <summary>
        /// Attaches per-row reader display data for admins: author username and a live read count.
        /// </summary>
        public async Task AttachAdminReadMetricsAsync(IEnumerable<InternalNewsAdminListItem> items)
        {
            var list = items.ToList();
            // An empty input returns before any query runs.
            if (list.Count == 0) return;
            var names = await AuthorNamesAsync(list.Select(i => i.AuthorId));
            var ids = list.Select(i => i.Id).ToList();
            // Counts are grouped in the database, so posts with no reads have no row and fall back
            // to 0 below.
            var counts = await _reads.Query().Where(r => ids.Contains(r.PostId))
                .GroupBy(r => r.PostId)
                .Select(g => new { PostId = g.Key, Count = g.Count() }).ToListAsync();
            foreach (var item in list)
            {
                // An author with no resolved name gets an empty string rather than null.
                item.AuthorName = names.GetValueOrDefault(item.AuthorId, string.Empty);
                // Derive the live count from InternalNewsRead rows.
                item.ReadCount = counts.FirstOrDefault(r => r.PostId == item.Id)?.Count ?? 0;
            }
        }
    }
}

using System.IO.Compression;
using System.Net.Mail;
using System.Security.Cryptography;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public partial class InternalNewsAdminService : IInternalNewsAdminService
    {
        // ------------------------------------------------------------------
        // Resolve tên người nhận / đơn vị nhận từ AudienceTarget (DB)
        // ------------------------------------------------------------------
        private async Task<AudienceTargetFacts> TargetFactsAsync(
            IReadOnlyList<InternalNewsAudienceModel> audiences)
        {
            var agencyIds = TargetIds(audiences, InternalNewsAudienceKind.Unit);
            Dictionary<int, (AgencyType Type, string Name)> agencyById;
            // With no unit targets, an empty map is used and the database query is skipped.
            if (agencyIds.Count == 0)
            {
                agencyById = new Dictionary<int, (AgencyType Type, string Name)>();
            }
            else
            {
                var agencies = await _agencies.Query()
                                              .Where(a => agencyIds.Contains(a.Id))
                                              .Select(a => new { a.Id, a.Name, a.AgencyType })
                                              .ToListAsync();
                // A unit with a null name gets a numbered placeholder such as "Đơn vị 7".
                // Requested ids with no matching row are absent from the map.
                agencyById = agencies.ToDictionary(a => a.Id,
                                                   a => (a.AgencyType,
                                                         Name: a.Name ?? $"Đơn vị {a.Id}"));
            }

            var userIds = TargetIds(audiences, InternalNewsAudienceKind.Receiver);
            var userNames = new Dictionary<int, string>();
            // Users are queried only when at least one receiver target exists; otherwise the name
            // map stays empty.
            if (userIds.Count > 0)
            {
                var tree = await _contexts.LoadAgencyTreeAsync();
                var users = await _users.Query()
                                        .Where(u => userIds.Contains(u.Id))
                                        .Select(u => new { u.Id, u.UserType, u.AgencyId, u.FullName, u.UserName })
                                        .ToListAsync();
                // Only internal accounts (staff and agency staff) whose viewer is not a Lada one,
                // so who never read a staff-only post, get a display name; other users and ids not
                // found in the database are left out of the map, so callers must handle a missing
                // key.
                foreach (var u in users.Where(u => u.UserType is UserType.InternalUser or UserType.AgencyUser
                             && !InternalNewsVisibilityResolver.CreateViewer(u.Id, false, u.UserType, null, u.AgencyId, tree).IsLada))
                {
                    // A blank or whitespace-only full name falls back to the login name, and a
                    // null login name falls back to a numbered placeholder, e.g. id 42 gives
                    // "Người dùng 42".
                    userNames[u.Id] = string.IsNullOrWhiteSpace(u.FullName) ? u.UserName ?? $"Người dùng {u.Id}" : u.FullName!;
                }
            }

            return new AudienceTargetFacts(agencyById, userNames);
        }
    }
}

/*
 * Builds a user's access: nav permissions resolved from roles, then the user's agency id, its name
 * and whether it is a franchise office. Ids that are missing or point to no row fall back to
 * agency 0 with no name.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class InternalPriceService : IInternalPriceService
    {
        public async Task<InternalPriceAccess> GetAccessAsync(int userId)
        {
            // Anonymous or invalid ids skip all lookups and get default permissions with no
            // agency.
            if (userId <= 0)
                return new(InternalPriceNavPermissions.Resolve(null), 0, null, false);

            // Roles are resolved before the agency lookups, so a user without an agency still gets
            // role-based nav permissions.
            var roles = await _roleResolver.GetRolesAsync(userId);

            var nav = InternalPriceNavPermissions.Resolve(roles);

            // A missing user or a null AgencyId both yield 0.
            int agencyId = await _userRepo.Query()
                .Where(u => u.Id == userId)
                .Select(u => u.AgencyId)
                .FirstOrDefaultAsync() ?? 0;

            if (agencyId <= 0)
                return new(nav, 0, null, false);

            var meta = await _agencyRepo.Query()
                .Where(a => a.Id == agencyId)
                .Select(a => new { a.Name, a.AgencyType })
                .FirstOrDefaultAsync();

            // The franchise flag is true only when the agency exists and is a franchise office.
            bool isFranchise = meta != null
                && meta.AgencyType == AgencyType.Franchise;

            // An agency id that matches no row is reported as 0, the same as having no agency.
            return new(
                nav,
                meta == null ? 0 : agencyId,
                meta?.Name,
                isFranchise);
        }
    }
}

/*
 * A user id is turned into the agency scope that limits maintenance data. A non-positive id, or a
 * user without an agency, gets None. A Founder gets Unrestricted, and anyone else gets the id list
 * the agency service returns for their agency. The role check runs first, so a Founder is
 * unrestricted even without an agency.
 */
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public class MaintenanceAgencyScopeResolver : IMaintenanceAgencyScopeResolver
    {
        private const string RoleFounder = "Founder";

        private readonly IUserRoleResolver _roleResolver;
        private readonly IUserService _userService;
        private readonly IAgencyService _agencyService;

        public MaintenanceAgencyScopeResolver(
            IUserRoleResolver roleResolver,
            IUserService userService,
            IAgencyService agencyService)
        {
            _roleResolver = roleResolver;
            _userService = userService;
            _agencyService = agencyService;
        }

        public async Task<MaintenanceAgencyScope> ResolveAsync(int userId)
        {
            if (userId <= 0)
            {
                return MaintenanceAgencyScope.None();
            }

            List<string>? roles = await _roleResolver.GetRolesAsync(userId);

            // A null role list counts as having no roles.
            if (roles != null && roles.Contains(RoleFounder))
            {
                return MaintenanceAgencyScope.Unrestricted();
            }

            int agencyId = await _userService.GetAgencyIdByIdAsync(userId);

            if (agencyId > 0)
            {
                // An empty list still gives a restricted scope, so SeesNothing is true.
                List<int> agencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);

                return MaintenanceAgencyScope.Of(agencyIds);
            }

            // Không phải Founder và chưa gán chi nhánh: không thấy dữ liệu nào.
            return MaintenanceAgencyScope.None();
        }
    }
}

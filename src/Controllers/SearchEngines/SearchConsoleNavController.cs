using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SearchEngines
{
    /// <summary>
    /// Quyết định menu Search Console hiển thị cho người dùng hiện tại.
    /// Tách khỏi <see cref="SearchConsoleController"/> vì các action ở đó yêu cầu vai trò <c>SearchConsole.View</c> / <c>SearchConsole.Manage</c>,
    /// còn endpoint này chỉ cần đăng nhập.
    /// </summary>
    [Route("api/search-console")]
    [ApiController]
    [Authorize]
    public class SearchConsoleNavController : ControllerBase
    {
        private readonly IUserRoleResolver _roleResolver;

        public SearchConsoleNavController(IUserRoleResolver roleResolver)
        {
            _roleResolver = roleResolver;
        }

        /// <summary>Cờ menu Search Console của người đăng nhập hiện tại.</summary>
        [HttpGet("nav-permissions")]
        public async Task<IActionResult> GetNavPermissions()
        {
            // The caller only needs to be signed in; roles come from the resolver, not from role
            // claims on the principal. That lets a user without View still learn they have no
            // access.
            var currentUser = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            var flags = SearchConsoleNavPermissions.Resolve(roles);

            // The two flags are independent: Manage does not imply View unless the user is a
            // Founder.
            return Ok(new { canView = flags.CanView, canManage = flags.CanManage });
        }
    }

    /// <summary>
    /// Quy tắc hiển thị menu Search Console: Founder luôn nhìn thấy; vai trò <c>SearchConsole.View</c> / <c>SearchConsole.Manage</c> tách biệt
    /// menu Xem và Quản lý.
    /// </summary>
    public static class SearchConsoleNavPermissions
    {
        private const string Founder = "Founder";
        private const string View = "SearchConsole.View";
        private const string Manage = "SearchConsole.Manage";

        /// <summary>Nhận tên các vai trò, trả về cờ menu tương ứng.</summary>
        public static SearchConsoleNavFlags Resolve(IEnumerable<string>? roles)
        {
            // Null and empty role lists give the same result: no menu access.
            if (roles == null)
            {
                return new SearchConsoleNavFlags(false, false);
            }

            // Role names must match exactly, including case; for example, "founder" does not count
            // as Founder. Duplicate role names collapse in the set.
            var set = new HashSet<string>(roles, StringComparer.Ordinal);
            if (set.Count == 0)
            {
                return new SearchConsoleNavFlags(false, false);
            }

            // Founder grants both flags even without either SearchConsole role.
            var isFounder = set.Contains(Founder);
            var canView = isFounder || set.Contains(View);
            var canManage = isFounder || set.Contains(Manage);

            return new SearchConsoleNavFlags(canView, canManage);
        }
    }
}

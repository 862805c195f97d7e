/*
 * Manages ASP.NET Core Identity roles and the role held by each user. Role records are read,
 * searched, created, updated and deleted through RoleManager. A user's role is replaced through
 * UserManager, which also clears a cached "UserRoles:{id}" entry and stamps the user's audit
 * fields. Failures are reported as a BaseResult whose Result is Failed, with a message or error
 * list taken from the IdentityResult descriptions, rather than as exceptions. CreateOrUpdateAsync
 * picks between the private add and update helpers from the model's Id.
 */
using System.Linq.Expressions;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity
{
    public class RoleService(RoleManager<Role> roleManager, UserManager<User> userManager, ICacheService cacheService) : IRoleService
    {
        private readonly RoleManager<Role> _roleManager = roleManager;
        private readonly UserManager<User> _userManager = userManager;
        private readonly ICacheService _cacheService = cacheService;

        /// <summary>
        /// When no role matches, a freshly constructed RoleModel comes back instead of null, so
        /// callers must test its Id rather than test for null.
        /// </summary>
        public async Task<RoleModel> GetByIdAsync(int roleId)
        {
            var result = new RoleModel();

            var role = await _roleManager.FindByIdAsync(roleId.ToString());

            if (role is not null && role.Id > 0)
            {
                result = role.ToModel();
            }

            return result;
        }

        public async Task<List<RoleItem>> GetRolesAsync(int currentUserId)
        {
            var result = new List<RoleItem>();

            // Founder and Co-Founder are hidden from everyone except users who hold Founder. A
            // user holding only Co-Founder still sees neither, while a Founder sees every named
            // role.
            var exceptRoles = new List<string> { "Founder", "Co-Founder" };

            var currentUser = await _userManager.FindByIdAsync(currentUserId.ToString());

            // An unknown currentUserId skips the query and returns an empty list.
            if (currentUser != null && currentUser.Id > 0)
            {
                var roleNames = await _userManager.GetRolesAsync(currentUser);

                if (roleNames is not null)
                {
                    if (roleNames.Any(r => r == "Founder"))
                    {
                        exceptRoles = [];
                    }
                }

                // The filter runs in the database through the Roles queryable. Roles with a null
                // Name are always left out, even for a Founder.
                result = await _roleManager.Roles.Where(r => r.Name != null && !exceptRoles.Contains(r.Name))
                                                .Select(r => r.ToItem())
                                                .ToListAsync();
            }

            return result;
        }

        public async Task<SmartTableResult<RoleItem>> SearchAsync(SmartTableParam param)
        {
            var result = new SmartTableResult<RoleItem>();

            var queryable = _roleManager.Roles;

            if (param.Search.PredicateObject is not null)
            {
                // PredicateObject is read dynamically, so Keyword, CreatedStart and CreatedEnd are
                // resolved at runtime.
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    // Both sides are lowercased, so the match is a case-insensitive substring
                    // test. For example, " Admin " becomes "admin" and matches a role named
                    // "SuperAdmin" or a creator named "ADMIN01".
                    keyword = keyword.Trim().ToLower();
                    queryable = queryable.Where(x => (!string.IsNullOrEmpty(x.Name) && x.Name.ToLower().Contains(keyword))
                                                || (!string.IsNullOrEmpty(x.Description) && x.Description.ToLower().Contains(keyword))
                                                || (!string.IsNullOrEmpty(x.CreatedByUserName) && x.CreatedByUserName.ToLower().Contains(keyword))
                                                || (!string.IsNullOrEmpty(x.UpdatedByUserName) && x.UpdatedByUserName.ToLower().Contains(keyword)));
                }

                // The date filter applies only when both ends are given. The range is widened to
                // the start of the first day and the end of the last day, so a start and end on
                // the same date cover that whole day inclusively.
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    DateTimeOffset startCreateTime = search.CreatedStart;
                    DateTimeOffset endCreateTime = search.CreatedEnd;
                    DateTimeOffset startParam = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.StartOfDay(startCreateTime);
                    DateTimeOffset endParam = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.EndOfDay(endCreateTime);
                    queryable = queryable.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
            }

            // Any sort sent by the caller is overwritten, so results always come newest Id first.
            param.Sort = new Sort()
            {
                Predicate = "Id",
                Reverse = true
            };
            // ToSmartTableResultAsync applies the remaining smart-table parameters and projects
            // each Role with ToItem.
            result = await queryable.ToSmartTableResultAsync(param, x => x.ToItem());

            return result;
        }

        /// <summary>
        /// If the id matches no role, the result comes back untouched, without a Failed flag. This
        /// differs from UpdateRoleAsync, which reports a missing role.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int roleId)
        {
            var result = new BaseResult();

            var role = await _roleManager.FindByIdAsync(roleId.ToString());

            if (role is not null && role.Id > 0)
            {
                var identityResult = await _roleManager.DeleteAsync(role);

                if (!identityResult.Succeeded)
                {
                    result.Result = Lada.Framework.DTO.Result.Failed;
                    // Several Identity errors are joined with newlines into one message.
                    result.Message = string.Join("\n", identityResult.Errors.Select(e => e.Description));
                }
            }

            return result;
        }

        public async Task<BaseResult> CreateOrUpdateAsync(RoleModel model)
        {
            var result = new BaseResult();

            // An Id above zero means update. Zero or a negative Id creates a new role.
            if (model.Id > 0)
            {
                result = await UpdateRoleAsync(model);
            }
            else
            {
                result = await AddRoleAsync(model);
            }

            return result;
        }

        public async Task<BaseResult> SetRoleAsync(SetRoleModel model)
        {
            var result = new BaseResult();
            var user = await _userManager.FindByIdAsync(model.Id.ToString());

            if (user is not null && user.Id > 0)
            {
                var userOldRoleNames = await _userManager.GetRolesAsync(user);

                if (userOldRoleNames.Count > 0)
                {
                    // Every current role is removed one at a time before the new one is added, so
                    // after success the user holds exactly model.Role. The loop does not look at
                    // each removal's result.
                    foreach (var userOldRoleName in userOldRoleNames)
                    {
                        await _userManager.RemoveFromRoleAsync(user, userOldRoleName);
                    }
                }

                // If this add fails, the removals above stay in effect, and the error list from
                // BuildError is returned.
                var identityResult = await _userManager.AddToRoleAsync(user, model.Role);

                if (!identityResult.Succeeded)
                {
                    var error = await BuildError(identityResult);
                    return error;
                }

                // The cached role entry for this user is cleared only after the add succeeds, so
                // later reads load the new role.
                _cacheService.Remove(string.Format("UserRoles:{0}", model.Id));
                _cacheService.Remove(string.Format("UserRoles:{0}", model.Id));

                // The user's audit fields are stamped and saved, and the outcome of that save
                // becomes the method's result.
                var updateResult = await UpdateCommonUser(user, model.UpdatedBy, model.UpdatedByUserName);
                return updateResult;
            }

            // This point is reached only when the user id was not found.
            result.Result = Lada.Framework.DTO.Result.Failed;
            result.Message = "Không tìm thấy người dùng yêu cầu";
            return result;
        }

        private async Task<BaseResult> AddRoleAsync(RoleModel model)
        {
            var result = new BaseResult();
            var now = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.CurrentTime();
            // The creator and updater fields both come from model.UpdatedBy and UpdatedByUserName,
            // and both timestamps share one clock reading.
            var newRole = new Role()
            {
                Name = model.Name,
                Description = model.Description,
                CreatedBy = model.UpdatedBy,
                UpdatedBy = model.UpdatedBy,
                CreatedByUserName = model.UpdatedByUserName,
                UpdatedByUserName = model.UpdatedByUserName,
                CreatedTime = now,
                UpdatedTime = now
            };
            var identityResult = await _roleManager.CreateAsync(newRole);

            if (!identityResult.Succeeded)
            {
                result.Result = Lada.Framework.DTO.Result.Failed;
                result.Message = string.Join("\n", identityResult.Errors.Select(e => e.Description));
            }

            return result;
        }

        private async Task<BaseResult> UpdateRoleAsync(RoleModel model)
        {
            var result = new BaseResult();
            var role = await _roleManager.FindByIdAsync(model.Id.ToString());

            if (role is not null && role.Id > 0)
            {
                // Only name, description and updater fields are changed, so the creator fields and
                // CreatedTime keep their stored values.
                role.Name = model.Name;
                role.Description = model.Description;
                role.UpdatedBy = model.UpdatedBy;
                role.UpdatedByUserName = model.UpdatedByUserName;
                role.UpdatedTime = Lada.Framework.Infrastructures.Helpers.DateTimeHelper.CurrentTime();

                var identityResult = await _roleManager.UpdateAsync(role);

                if (!identityResult.Succeeded)
                {
                    result.Result = Lada.Framework.DTO.Result.Failed;
                    result.Message = string.Join("\n", identityResult.Errors.Select(e => e.Description));
                }
            }
            else
            {
                // A missing role is reported as a failure with a fixed not-found message.
                result.Result = Lada.Framework.DTO.Result.Failed;
                result.Message = "Không tìm thấy quyền yêu cầu";
            }

            return result;
        }

        /// <summary>
        /// The result always has Failed and a generic message, plus one ErrorList entry per
        /// Identity error description. It is returned from methods typed as BaseResult.
        /// </summary>
        private async Task<UserResult> BuildError(IdentityResult identityResult)
        {
            var result = new UserResult();
            result.Result = Lada.Framework.DTO.Result.Failed;
            result.Message = "Cập nhật thất bại";

            if (identityResult.Errors is not null && identityResult.Errors.Count() > 0)
            {
                var listError = identityResult.Errors.ToList();

                foreach (var item in listError)
                {
                    result.ErrorList.Add(item.Description);
                }
            }

            return result;
        }

        private async Task<UserResult> UpdateCommonUser(User user, int updatedBy, string updatedByUserName)
        {
            var result = new UserResult();
            user.UpdatedBy = updatedBy;
            user.UpdatedByUserName = updatedByUserName;
            // The update time here comes from DateTimeOffset.Now, not from the DateTimeHelper used
            // for roles.
            user.UpdatedTime = DateTimeOffset.Now;
            var identityResult = await _userManager.UpdateAsync(user);

            if (!identityResult.Succeeded)
            {
                var error = await BuildError(identityResult);
                return error;
            }

            return result;
        }
    }
}

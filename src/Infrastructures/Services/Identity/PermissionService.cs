/*
 * Manages permission groups, which are named sets of Identity roles stored as PermissionRole rows,
 * and applies them to users who carry a PermissionId. Assigning a group to a user strips every
 * Identity role the user has, grants the group's roles, sets PermissionId and evicts that user's
 * "UserRoles:{userId}" cache entry. Removing the group strips the roles and clears PermissionId.
 * Group edits either rewrite the link rows one at a time or, in UpdatePermissionRoles, replace
 * them in bulk, evict all "UserRoles:" entries and withdraw dropped roles from members. The
 * model-based methods catch exceptions and return their text in the result's Message.
 */
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Identity;
using Soldevel.BackEnd.Infrastructures.Extensions;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity
{
    /// <summary>
    /// Role checks here combine Identity role membership with the PermissionRole links of the
    /// user's current PermissionId.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        private readonly IRepository<Permission> _permissionRepository;
        /// <summary>
        /// Join rows linking a permission to role ids; most methods below look these up by
        /// PermissionId.
        /// </summary>
        private readonly IRepository<PermissionRole> _permissionRoleRepository;
        private readonly UserManager<User> _userManager;
        private readonly RoleManager<Role> _roleManager;
        private readonly IUserService _userService;
        /// <summary>
        /// Entries keyed "UserRoles:{userId}" are evicted whenever a user's roles change here.
        /// </summary>
        private readonly ICacheService _cacheService;
        private readonly ILogger<PermissionService> _logger;

        public PermissionService(
            IRepository<Permission> permissionRepository,
            IRepository<PermissionRole> permissionRoleRepository,
            UserManager<User> userManager,
            RoleManager<Role> roleManager,
            IUserService userService,
            ICacheService cacheService,
            ILogger<PermissionService> logger)
        {
            _permissionRepository = permissionRepository;
            _permissionRoleRepository = permissionRoleRepository;
            _userManager = userManager;
            _roleManager = roleManager;
            _userService = userService;
            _cacheService = cacheService;
            _logger = logger;
        }

        #region CRUD Operations

        /// <summary>
        /// Inserts the permission before its links because each PermissionRole takes permission.Id,
        /// which must already be set by InsertAsync. Every entry in roleIds, duplicates included,
        /// becomes its own link row, and an empty list creates a permission with no roles. Users'
        /// Identity roles are not touched here.
        /// </summary>
        public async Task<Permission> CreatePermissionAsync(string name, string description, List<int> roleIds)
        {
            var permission = new Permission
            {
                Name = name,
                Description = description,
                IsActive = true,
                CreatedTime = DateTimeOffset.UtcNow,
                UpdatedTime = DateTimeOffset.UtcNow
            };

            await _permissionRepository.InsertAsync(permission);

            // Gán các Role cho Permission
            foreach (var roleId in roleIds)
            {
                var permissionRole = new PermissionRole
                {
                    PermissionId = permission.Id,
                    RoleId = roleId,
                    CreatedTime = DateTimeOffset.UtcNow,
                    UpdatedTime = DateTimeOffset.UtcNow
                };
                await _permissionRoleRepository.InsertAsync(permissionRole);
            }

            return permission;
        }

        /// <summary>
        /// Returns null when the id is unknown. Otherwise it overwrites Name and Description,
        /// deletes every existing link and inserts one link per roleId. Users already holding this
        /// permission keep the Identity roles they were given until AssignPermissionToUserAsync
        /// runs for them again.
        /// </summary>
        public async Task<Permission> UpdatePermissionAsync(int permissionId, string name, string description, List<int> roleIds)
        {
            var permission = await _permissionRepository.GetByIdAsync(permissionId);
            if (permission == null)
            {
                return null;
            }

            permission.Name = name;
            permission.Description = description;
            permission.UpdatedTime = DateTimeOffset.UtcNow;

            await _permissionRepository.UpdateAsync(permission);

            // Xóa các liên kết Role cũ
            var existingRoles = _permissionRoleRepository.Query().Where(pr => pr.PermissionId == permissionId);
            foreach (var existingRole in existingRoles)
            {
                await _permissionRoleRepository.DeleteAsync(existingRole);
            }

            // Tạo các liên kết Role mới
            foreach (var roleId in roleIds)
            {
                var permissionRole = new PermissionRole
                {
                    PermissionId = permissionId,
                    RoleId = roleId,
                    CreatedTime = DateTimeOffset.UtcNow,
                    UpdatedTime = DateTimeOffset.UtcNow
                };
                await _permissionRoleRepository.InsertAsync(permissionRole);
            }

            return permission;
        }

        /// <summary>
        /// The order of steps matters. Each holder is detached first, which strips their roles,
        /// clears PermissionId and evicts their cache entry. After that the link rows go, and the
        /// permission row is deleted last. Returns false only when the id is unknown.
        /// </summary>
        public async Task<bool> DeletePermissionAsync(int permissionId)
        {
            var permission = await _permissionRepository.GetByIdAsync(permissionId);
            if (permission == null)
            {
                return false;
            }

            // Xóa Permission khỏi tất cả User trước khi xóa
            var usersWithPermission = _userManager.Users.Where(u => u.PermissionId == permissionId);
            foreach (var user in usersWithPermission)
            {
                await RemovePermissionFromUserAsync(user.Id);
            }

            // Xóa các liên kết Role
            var permissionRoles = _permissionRoleRepository.Query().Where(pr => pr.PermissionId == permissionId);
            foreach (var permissionRole in permissionRoles)
            {
                await _permissionRoleRepository.DeleteAsync(permissionRole);
            }

            // Xóa Permission
            await _permissionRepository.DeleteAsync(permission);
            return true;
        }

        /// <summary>
        /// On success the freshly constructed BaseResult is returned unchanged, so its default
        /// Result value signals success. Both lookups return NotFound with a message before any
        /// change is made.
        /// </summary>
        public async Task<BaseResult> AssignPermissionToUserAsync(int userId, int permissionId)
        {
            var user = await _userManager.FindByIdAsync(userId.ToString());
            var result = new BaseResult();
            if (user == null)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy người dùng yêu cầu";
                return result;
            }

            var permission = await _permissionRepository.GetByIdAsync(permissionId);
            if (permission == null)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy vai trò dùng yêu cầu";
                return result;
            }

            // Xóa các Role hiện tại của User
            var currentRoles = await _userManager.GetRolesAsync(user);
            if (currentRoles.Any())
            {
                await _userManager.RemoveFromRolesAsync(user, currentRoles);
            }

            // Cập nhật PermissionId
            user.PermissionId = permissionId;
            // PermissionId is saved before the roles are added, so UserHasRoleAsync can already
            // resolve the group's links while the loop below runs.
            await _userManager.UpdateAsync(user);

            // Thêm các Role trong Permission
            var permissionRoles = _permissionRoleRepository.Query()
                .Where(pr => pr.PermissionId == permissionId)
                .Select(pr => pr.RoleId)
                .ToList();

            foreach (var roleId in permissionRoles)
            {
                // Role ids with no matching Role are skipped silently, so the user receives only
                // the roles that still exist.
                var role = await _roleManager.FindByIdAsync(roleId.ToString());
                if (role != null)
                {
                    await _userManager.AddToRoleAsync(user, role.Name);
                }
            }

            // Invalidate cache cho user
            _cacheService.Remove($"UserRoles:{userId}");

            return result;
        }

        /// <summary>
        /// Mirrors the first half of AssignPermissionToUserAsync. Every role is removed, not just
        /// those from the group. Returns false only for an unknown user.
        /// </summary>
        public async Task<bool> RemovePermissionFromUserAsync(int userId)
        {
            var user = await _userManager.FindByIdAsync(userId.ToString());
            if (user == null)
            {
                return false;
            }

            // Xóa tất cả Role của User
            var currentRoles = await _userManager.GetRolesAsync(user);
            if (currentRoles.Any())
            {
                await _userManager.RemoveFromRolesAsync(user, currentRoles);
            }

            // Xóa PermissionId
            user.PermissionId = null;
            await _userManager.UpdateAsync(user);

            // Invalidate cache cho user
            _cacheService.Remove($"UserRoles:{userId}");

            return true;
        }

        /// <summary>
        /// Only active permissions are returned, sorted by Name.
        /// </summary>
        public async Task<List<Permission>> GetAllPermissionsAsync()
        {
            var permissions = await _permissionRepository.Query()
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .ToListAsync();

            return permissions;
        }

        public async Task<Permission> GetPermissionByIdAsync(int permissionId)
        {
            var permission = await _permissionRepository.GetByIdAsync(permissionId);
            return permission;
        }

        /// <summary>
        /// Unknown or role-less permissions yield an empty list. Links whose role no longer exists
        /// are dropped, and the rest keep the order in which the link query returned them.
        /// </summary>
        public async Task<List<Role>> GetRolesInPermissionAsync(int permissionId)
        {
            var roleIds = await _permissionRoleRepository.Query()
                .Where(pr => pr.PermissionId == permissionId)
                .Select(pr => pr.RoleId)
                .ToListAsync();

            var roles = new List<Role>();
            foreach (var roleId in roleIds)
            {
                var role = await _roleManager.FindByIdAsync(roleId.ToString());
                if (role != null)
                {
                    roles.Add(role);
                }
            }

            return roles;
        }

        /// <summary>
        /// The check runs in two stages. If Identity already reports the role, that answer wins.
        /// Otherwise the user's current group is checked for a link to a role with that name. For
        /// example, a user whose PermissionId points to a group linked to "Editor" gets true for
        /// "Editor" even after that Identity role was removed from them.
        /// </summary>
        public async Task<bool> UserHasRoleAsync(int userId, string roleName)
        {
            var user = await _userManager.FindByIdAsync(userId.ToString());
            if (user == null)
            {
                return false;
            }

            // Kiểm tra qua UserManager (bao gồm Role trực tiếp và qua Permission)
            if (await _userManager.IsInRoleAsync(user, roleName))
            {
                return true;
            }

            // Kiểm tra thêm qua PermissionRole nếu User có PermissionId
            if (user.PermissionId.HasValue)
            {
                return await _permissionRoleRepository.Query()
                    .AnyAsync(pr => pr.Role.Name == roleName && pr.PermissionId == user.PermissionId.Value);
            }

            return false;
        }

        /// <summary>
        /// Only active permissions are searched. The keyword is read from a dynamic
        /// PredicateObject, trimmed, and ignored when it is blank. Otherwise it must appear in Name
        /// or in a non-null Description.
        /// </summary>
        public async Task<SmartTableResult<Permission>> SearchAsync(SmartTableParam param)
        {
            var query = _permissionRepository.Query()
                .Where(p => p.IsActive);

            // Custom filter for search
            if (param.Search?.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    keyword = keyword.Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        query = query.Where(p =>
                            p.Name.Contains(keyword) ||
                            (p.Description != null && p.Description.Contains(keyword)));
                    }
                }
            }

            // Set default sort if not specified
            param.Sort ??= new Sort { Predicate = "Name", Reverse = false };

            // Execute query with SmartTable extension
            var result = await query.ToSmartTableResultAsync(param, x => x);

            return result;
        }

        public async Task<List<Role>> GetAllAvailableRolesAsync()
        {
            var roles = await _roleManager.Roles
                .Where(r => r.Name != null)
                .OrderBy(r => r.Name)
                .ToListAsync();

            return roles;
        }

        /// <summary>
        /// An Id greater than zero routes to Update, and zero or a negative value creates a new
        /// row. Neither path touches PermissionRole links, which are handled by
        /// UpdatePermissionRoles.
        /// </summary>
        public async Task<PermissionResult> CreateOrUpdate(PermissionModel model)
        {
            var entity = model.ToEntity();
            // This stamps the entity with the caller's UpdatedBy and UpdatedByUserName before
            // either branch runs.
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            if (entity.Id > 0)
            {
                return await Update(entity);
            }
            else
            {
                return await Create(entity);
            }
        }

        /// <summary>
        /// Any exception during insert is caught and returned as a Failed result carrying the full
        /// exception text and Id 0.
        /// </summary>
        private async Task<PermissionResult> Create(Permission permission)
        {
            PermissionResult result = new PermissionResult();
            try
            {
                await _permissionRepository.InsertAsync(permission);
                result.Id = permission.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Failed;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// Loads the tracked row and copies only Name, Description and IsActive onto it. Any other
        /// field on the incoming entity is ignored, and UpdateCommonInt is called here without the
        /// caller's user details.
        /// </summary>
        private async Task<PermissionResult> Update(Permission permission)
        {
            PermissionResult result = new PermissionResult();

            // Tăng độ tin cậy: update thông qua entity được tracking
            var permissionForUpdate = await _permissionRepository.GetByIdAsync(permission.Id);
            if (permissionForUpdate == null)
            {
                result.Result = Result.NotFound;
                result.Message = "Không tìm thấy Permission";

                return result;
            }

            try
            {
                permissionForUpdate.Name = permission.Name;
                permissionForUpdate.Description = permission.Description;
                permissionForUpdate.IsActive = permission.IsActive;
                permissionForUpdate = permissionForUpdate.UpdateCommonInt();
                await _permissionRepository.UpdateAsync(permissionForUpdate);
                result.Id = permissionForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Failed;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// An unknown id yields an empty PermissionModel rather than null, so callers must check
        /// the model's contents to detect a miss. For a found permission, RoleIds is filled from
        /// the link rows.
        /// </summary>
        public async Task<PermissionModel> GetById(int id)
        {
            var permission = await _permissionRepository.GetByIdAsync(id);
            if (permission == null)
            {
                return new PermissionModel();
            }

            var defaultValue = permission.ToModel();
            var roleIds = await _permissionRoleRepository.Query()
                .Where(pr => pr.PermissionId == id)
                .Select(pr => pr.RoleId)
                .ToListAsync();

            defaultValue.RoleIds = roleIds;
            return defaultValue;
        }

        /// <summary>
        /// Replaces the permission's links in bulk. It then evicts all cached user roles and
        /// withdraws the dropped roles from every member. Roles that are newly added are not
        /// granted to existing members here.
        /// </summary>
        public async Task<PermissionResult> UpdatePermissionRoles(PermissionRoleModel model)
        {
            var result = new PermissionResult();
            try
            {
                var permission = await _permissionRepository.GetByIdAsync(model.Id);
                if (permission == null)
                {
                    result.Result = Result.NotFound;
                    result.Message = "Không tìm thấy Permission";
                    return result;
                }

                var permissionRoles = _permissionRoleRepository.Query().Where(pr => pr.PermissionId == model.Id);
                // The removed ids must be computed before the links are deleted, because
                // afterwards the query would find nothing. With old links {1,2,3} and
                // model.RoleIds {2,4}, the result is {1,3}.
                var removedRoleIds = await permissionRoles.Select(pr => pr.RoleId).Where(id => !model.RoleIds.Contains(id)).ToListAsync();
                // Any() and RemoveAsync both run the deferred query, which still filters the links
                // by model.Id at that point.
                if (permissionRoles.Any())
                { await _permissionRoleRepository.RemoveAsync(permissionRoles); }
                var addList = new List<PermissionRole>();
                foreach (var roleId in model.RoleIds)
                {
                    addList.Add(new PermissionRole
                    {
                        PermissionId = model.Id,
                        RoleId = roleId,
                        CreatedTime = DateTimeOffset.UtcNow,
                        UpdatedTime = DateTimeOffset.UtcNow
                    });
                }
                if (addList.Any())
                { await _permissionRoleRepository.InsertAsync(addList); }

                // Track bao nhiêu cache entry bị xóa
                var cachedKeysBefore = _cacheService.GetAllKeys().Count;
                // Every user's cached roles are evicted, not only those of members, because the
                // prefix removal is global.
                _cacheService.RemoveByPrefix("UserRoles:");
                var cachedKeysAfter = _cacheService.GetAllKeys().Count;
                // Members lose the Identity roles taken out of the group (their other roles, such as
                // Founder, stay); this count reports how many users hold the group.
                var removedRoleNames = await _roleManager.Roles.Where(r => removedRoleIds.Contains(r.Id)).Select(r => r.Name).ToListAsync();
                // Members are the users whose PermissionId equals model.Id, loaded into memory so
                // the loop can call UserManager for each one.
                var affectedUsersList = await _userManager.Users.Where(u => u.PermissionId == model.Id).ToListAsync();
                foreach (var affectedUser in affectedUsersList)
                {
                    // Intersecting by name removes only the withdrawn roles the member actually
                    // holds. For example, a member holding {Founder, Editor} with Editor withdrawn
                    // loses only Editor.
                    var heldRemovedRoles = (await _userManager.GetRolesAsync(affectedUser)).Intersect(removedRoleNames).ToList();
                    if (heldRemovedRoles.Any())
                    { await _userManager.RemoveFromRolesAsync(affectedUser, heldRemovedRoles); }
                }
                var affectedUsers = affectedUsersList.Count;

                // Log cảnh báo kèm số lượng cache bị xóa và số user bị ảnh hưởng
                _logger.LogWarning(
                    "UpdatePermissionRoles | PermissionId={PermissionId} | RoleIds=[{RoleIds}] | Cache cleared: {Before} → {After} keys | Affected users: {AffectedUsers}",
                    model.Id,
                    string.Join(", ", model.RoleIds),
                    cachedKeysBefore,
                    cachedKeysAfter,
                    affectedUsers);

                // On success the result carries the permission id and a message that reports how
                // many group members were found.
                result.Id = model.Id;
                // Cập nhật message để admin biết lý do
                result.Message = $"Cập nhật Role cho Permission thành công. {affectedUsers} người dùng sẽ được cập nhật quyền trong vòng 15 phút.";
            }
            catch (Exception ex)
            {
                result.Result = Result.Failed;
                result.Message = ex.ToString();
                result.Id = 0;
            }
            return result;
        }

        #endregion CRUD Operations
    }
}

/*
 * Exposes HTTP endpoints under api/User for suggesting, searching, reading, editing, deleting,
 * locking, unlocking, re-passwording and registering users, and each one hands the real work to
 * IUserService. Most write endpoints follow the same sequence. They read the caller from the
 * request principal, stamp the caller's id and user name onto the incoming model, and resolve the
 * caller's roles. Unless a Founder, Admin or Co-Founder role is present, they then load the target
 * staff record and require its AgencyId to appear in the id list the agency service returns for
 * the caller's own agency. Every error outcome built here goes back through Ok with Result set to
 * Error and a message, so clients must inspect Result rather than the HTTP status.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Soldevel.BackEnd.Controllers.Identity {
    /// <summary>
    /// The class-level Authorize requires an authenticated caller on every action. Actions with
    /// their own Authorize(Roles = ...) also require that role, while SugFranchiser, SugCustomer,
    /// AutoComplete and AutoCompleteByAgency need only authentication.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class UserController : ControllerBase {
        /// <summary>
        /// These readonly services are assigned once in the constructor and are the controller's
        /// only state, so each request's checks depend only on them and on the request principal.
        /// </summary>
        private readonly IUserService _userService;
        private readonly Soldevel.BackEnd.Infrastructures.Services.Categories.IAgencyService _agencyService;
        private readonly IUserRoleResolver _roleResolver;
        private readonly Soldevel.BackEnd.Infrastructures.Services.IAppConfigService _appConfigService;

        public UserController(
            IUserService userService, 
            Soldevel.BackEnd.Infrastructures.Services.Categories.IAgencyService agencyService,
            IUserRoleResolver roleResolver,
            Soldevel.BackEnd.Infrastructures.Services.IAppConfigService appConfigService) {
            _userService = userService;
            _agencyService = agencyService;
            _roleResolver = roleResolver;
            _appConfigService = appConfigService;
        }

        [HttpGet("SugStaff")]
        [Authorize(Roles = "User.SugStaff")]
        public async Task<List<UserOptionItem>> SugStaff(string keyword = "") {
            var currentUser = UserHelper.GetCurrentUser(User);
            var scope = await _userService.GetDataAccessScopeAsync(currentUser.UserId);
            switch (scope) {
                case DataAccessScope.All:
                    return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Staff, "", currentUser.UserId);
                case (DataAccessScope.Branch):
                    return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Staff);
                default:
                    return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Staff, "", null, currentUser.UserId);
            }
        }

        [HttpGet("SugDriver")]
        [Authorize(Roles = "User.SugDriver")]
        public async Task<List<UserOptionItem>> SugDriver(string keyword = "") {
            var currentUser = UserHelper.GetCurrentUser(User);
            int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Staff, "Driver", null, null, agencyTree);
        }

        [HttpGet("SugDriverAll")]
        [Authorize(Roles = "User.SugDriver")]
        public async Task<List<UserOptionItem>> SugDriverAll(string keyword = "") {
            return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Staff, "Driver");
        }

        [HttpGet("SugFranchiser")]
        public async Task<List<UserOptionItem>> SugFranchiser(string keyword = "") {
            return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Franchise);
        }

        [HttpGet("SugCustomer")]
        public async Task<List<UserOptionItem>> SugCustomer(string keyword = "") {
            return await _userService.SugUser(keyword, Lada.Framework.Data.Enums.UserType.Customer);
        }

        [HttpGet("AutoComplete")]
        public async Task<List<UserOptionItem>> AutoComplete(int type, string keyword = "") {
            return await _userService.AutoComplete(keyword, (Lada.Framework.Data.Enums.UserType)type);
        }

        [HttpGet("AutoCompleteByAgency")]
        public async Task<List<UserOptionItem>> AutoCompleteByAgency(int agencyId, string keyword = "") {
            return await _userService.AutoCompleteByAgency(keyword, agencyId);
        }

        [HttpPost("SearchStaff")]
        [Authorize(Roles = "User.SearchStaff")]
        public async Task<IActionResult> SearchStaff([FromBody] SmartTableParam param) {
            var currentUser = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder");
            
            List<int>? agencyIds = null;
            if (!isAdminOrFounder) {
                var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                // When the caller's agency id is 0 or less, agencyIds is an empty list, so no
                // staff match the branch filter.
                agencyIds = new List<int>();
                if (agencyId > 0) {
                    // A null from the agency service is replaced by an empty list, so Search
                    // receives a non-null list for every non-Founder caller. Example: if the
                    // caller's agency is 4 and the service returns [4, 9, 12], Search gets
                    // agencyIds [4, 9, 12].
                    agencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId) ?? new List<int>();
                }
            }

            var result = await _userService.Search(param, Lada.Framework.Data.Enums.UserType.Staff, agencyIds);
            return Ok(result);
        }

        [HttpPost("SearchCustomer")]
        [Authorize(Roles = "User.SearchCustomer")]
        public async Task<IActionResult> SearchCustomer([FromBody] SmartTableParam param) {
            // Customer search always passes null for the agency list, whatever the caller's roles.
            var result = await _userService.Search(param, Lada.Framework.Data.Enums.UserType.Customer, null);
            return Ok(result);
        }

        [HttpGet("GetStaffById")]
        [Authorize(Roles = "User.GetStaffById")]
        public async Task<IActionResult> GetStaffById(int id) {
            var currentUser = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            
            if (!isAdminOrFounder) {
                // The target has to be loaded first because its AgencyId is the value the scope
                // test compares against.
                var targetUser = await _userService.GetStaffModelByIdAsync(id);
                if (targetUser == null) {
                    return Ok(new StaffModel());
                }
                
                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    return Ok(new StaffModel());
                }

                return Ok(targetUser);
            }

            // Privileged callers get the service result directly, which can be null, as the check
            // above allows.
            var result = await _userService.GetStaffModelByIdAsync(id);
            return Ok(result);
        }
        
        [HttpPut("UpdateStaff")]
        [Authorize(Roles = "User.UpdateStaff")]
        public async Task<IActionResult> UpdateStaff([FromBody] StaffModel model) {
            UserResult result = new();

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // The audit fields are overwritten from the principal, so any values sent in the
            // request body are discarded.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // Rejects a principal whose id resolved to 0 or less, or that carries no user name.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName)) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            if (model.Id <= 0) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "ID người dùng cần cập nhật không hợp lệ";
                return Ok(result);
            }

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                var targetUser = await _userService.GetStaffModelByIdAsync(model.Id);
                if (targetUser == null) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không tìm thấy người dùng";
                    return Ok(result);
                }

                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bạn không có quyền cập nhật người dùng này";
                    return Ok(result);
                }
                
                // Non-privileged callers cannot move a staff member to another agency, change the
                // manager or change the data access scope, because these three fields are copied
                // back from the stored record over the body. Example: a body with AgencyId 7 for
                // staff stored under agency 4 is saved with AgencyId 4.
                model.AgencyId = targetUser.AgencyId;
                model.ManagerId = targetUser.ManagerId;
                model.DataAccessScope = targetUser.DataAccessScope;
            }

            result = await _userService.UpdateStaff(model);
            return Ok(result);
        }

        [HttpDelete]
        [Authorize(Roles = "User.DeleteStaff")]
        public async Task<IActionResult> DeleteStaff(int id) {
            UserResult result = new();

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            int updatedBy = currentUser.UserId;
            string updatedByUserName = currentUser.UserName;
            // Ids of 0 or less are rejected before any role or staff lookup.
            if (id <= 0) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "ID người dùng cần cập nhật không hợp lệ";
                return Ok(result);
            }

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                var targetUser = await _userService.GetStaffModelByIdAsync(id);
                if (targetUser == null) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không tìm thấy người dùng";
                    return Ok(result);
                }

                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bạn không có quyền xóa người dùng này";
                    return Ok(result);
                }
            }

            result = await _userService.DeleteStaff(id, updatedBy, updatedByUserName);
            return Ok(result);
        }

        [HttpPut("Lock")]
        [Authorize(Roles = "User.Lock")]
        public async Task<IActionResult> Lock([FromBody] UserStatusModel model) {
            UserResult result = new();

           var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                var targetUser = await _userService.GetStaffModelByIdAsync(model.Id);
                if (targetUser == null) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không tìm thấy người dùng";
                    return Ok(result);
                }

                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bạn không có quyền khóa người dùng này";
                    return Ok(result);
                }
            }

            result = await _userService.Lock(model);
            return Ok(result);
        }

        [HttpPut("UnLock")]
        [Authorize(Roles = "User.UnLock")]
        public async Task<IActionResult> UnLock([FromBody] UserStatusModel model) {
            UserResult result = new();

           var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                var targetUser = await _userService.GetStaffModelByIdAsync(model.Id);
                if (targetUser == null) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không tìm thấy người dùng";
                    return Ok(result);
                }

                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bạn không có quyền mở khóa người dùng này";
                    return Ok(result);
                }
            }

            result = await _userService.UnLock(model);
            return Ok(result);
        }

        [HttpPut("ChangePassword")]
        [Authorize(Roles = "User.ChangePassword")]
        public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordModel model) {
            UserResult result = new();
            if (!ModelState.IsValid) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Thông tin đổi mật khẩu chưa hợp lệ";
                var errors = ModelState.Values.Where(v => v.ValidationState == Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Invalid).ToList();
                foreach (var v in errors) {
                    foreach (var e in v.Errors) {
                        result.ErrorList.Add(e.ErrorMessage);
                    }
                }
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // A caller changing their own password skips the role and agency checks entirely. The
            // comparison uses UserId, the same field that selects the target below.
            if (model.UserId == currentUser.UserId) {
                result = await _userService.ChangePassword(model);
                return Ok(result);
            }

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                // The target is looked up as staff, so a non-privileged caller changing another
                // user's password gets the not-found error when that id has no staff record.
                var targetUser = await _userService.GetStaffModelByIdAsync(model.UserId);
                if (targetUser == null) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không tìm thấy người dùng";
                    return Ok(result);
                }

                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bạn không có quyền đổi mật khẩu cho người dùng này";
                    return Ok(result);
                }
            }

            result = await _userService.ChangePassword(model);
            return Ok(result);
        }

        [HttpPut("SetPassword")]
        [Authorize(Roles = "User.SetPassword")]
        public async Task<IActionResult> SetPassword([FromBody] SetPasswordModel model) {
            UserResult result = new();
            if (!ModelState.IsValid) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Thông tin đổi mật khẩu chưa hợp lệ";
                var errors = ModelState.Values.Where(v => v.ValidationState == Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Invalid).ToList();
                foreach (var v in errors) {
                    foreach (var e in v.Errors) {
                        result.ErrorList.Add(e.ErrorMessage);
                    }
                }
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                var targetUser = await _userService.GetStaffModelByIdAsync(model.Id);
                if (targetUser == null) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Không tìm thấy người dùng";
                    return Ok(result);
                }

                int agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                var agencyTree = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
                if (agencyTree == null || !agencyTree.Contains(targetUser.AgencyId)) {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bạn không có quyền đổi mật khẩu cho người dùng này";
                    return Ok(result);
                }
            }

            result = await _userService.SetPassword(model);
            return Ok(result);
        }

        [HttpPost("RegisterStaff")]
        [Authorize(Roles = "User.RegisterStaff")]
        public async Task<IActionResult> RegisterStaff([FromBody] RegisterModel model) {
            RegisterResult result = new();
            if (!ModelState.IsValid) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Thông tin đăng ký chưa hợp lệ";
                var errors = ModelState.Values.Where(v => v.ValidationState == Microsoft.AspNetCore.Mvc.ModelBinding.ModelValidationState.Invalid).ToList();
                foreach (var v in errors) {
                    foreach (var e in v.Errors) {
                        result.ErrorList.Add(e.ErrorMessage);
                    }
                }
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null) {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            bool isAdminOrFounder = roles.Contains("Founder") || roles.Contains("Admin") || roles.Contains("Co-Founder");
            if (!isAdminOrFounder) {
                // Branch manager registration guards
                // 1. Force agency to be the manager's own agency branch
                int managerAgencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
                // AgencyId is overridden before counting, so the capacity check runs against the
                // caller's own agency rather than any agency named in the body.
                model.AgencyId = managerAgencyId;

                // 2. Enforce Max Users validation
                var maxUsersConfig = await _appConfigService.GetConfigValueAsync("Agency_MaxUsersPerBranch");
                // The fallback of 30 applies when the config value is missing, empty or not an
                // integer. Example: config "25" gives maxUsers 25, while config "abc" keeps 30.
                int maxUsers = 30;
                if (!string.IsNullOrEmpty(maxUsersConfig) && int.TryParse(maxUsersConfig, out int parsedMax))
                {
                    maxUsers = parsedMax;
                }
                int activeCount = await _userService.GetActiveUserCountByAgencyAsync(model.AgencyId);
                // The test is >= because the new account adds one more. With maxUsers 30 and 30
                // active users, registration is refused; with 29 active it proceeds and the branch
                // reaches 30.
                if (activeCount >= maxUsers)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = $"Chi nhánh này đã đạt giới hạn tối đa {maxUsers} tài khoản đang hoạt động.";
                    return Ok(result);
                }

                // 3. Valid allowed PermissionIds checks
                if (model.PermissionId == null || model.PermissionId <= 0)
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Vui lòng chọn vai trò hợp lệ.";
                    return Ok(result);
                }

                var allowedPermsConfig = await _appConfigService.GetConfigValueAsync("Agency_AllowedPermissionIds");
                if (string.IsNullOrEmpty(allowedPermsConfig))
                {
                    allowedPermsConfig = "";
                }
                // Splits the comma list, drops empty pieces and trims each entry. Example: " 3,
                // 5,,7" gives [3, 5, 7]. A missing or empty config yields an empty list, so every
                // PermissionId is then rejected for non-privileged callers.
                var allowedPermIds = allowedPermsConfig.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                       .Select(s => int.Parse(s.Trim()))
                                                       .ToList();
                if (!allowedPermIds.Contains(model.PermissionId.Value))
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Vai trò không hợp lệ đối với Quản lý chi nhánh.";
                    return Ok(result);
                }
            }

            // Privileged callers reach this call straight after stamping, and branch managers
            // reach it only after all three guards pass.
            result = await _userService.RegisterStaff(model);
            return Ok(result);
        }
    }

}

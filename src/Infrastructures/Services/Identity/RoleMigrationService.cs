/*
 * Seeds a detailed set of Identity roles, groups them into named permission groups, and moves
 * users from broad legacy roles onto those groups. GetNewRolesToCreate is the one list of role
 * names. CreateNewRolesAsync creates whichever are missing, CreateDefaultPermissionGroupsAsync
 * turns names into role ids and passes them to the permission service, and
 * MigrateUsersToPermissionGroupsAsync links each legacy role's users to the group named by
 * GetOldRoleToPermissionMapping. RunFullMigrationAsync calls the steps in that order, because
 * group creation silently drops role names not yet stored and user migration finds groups only by
 * exact name. The class keeps no state besides the injected services, so each call reads the
 * current database.
 */
using Lada.Framework.Data.Domains.Identity;
using Microsoft.AspNetCore.Identity;

namespace Soldevel.BackEnd.Infrastructures.Services.Identity
{
    public class RoleMigrationService : IRoleMigrationService
    {
        /// <summary>
        /// Role lookups by name and role creation both go through this manager; every existence
        /// check in the class uses FindByNameAsync on it.
        /// </summary>
        private readonly RoleManager<Role> _roleManager;
        private readonly UserManager<User> _userManager;
        /// <summary>
        /// Owns the permission groups and the user-to-group links; this class only creates groups,
        /// lists them and assigns users through it.
        /// </summary>
        private readonly IPermissionService _permissionService;

        public RoleMigrationService(
            RoleManager<Role> roleManager,
            UserManager<User> userManager,
            IPermissionService permissionService)
        {
            _roleManager = roleManager;
            _userManager = userManager;
            _permissionService = permissionService;
        }

        /// <summary>
        /// Builds a new dictionary on each call, mapping a role name to its description; the name
        /// becomes Role.Name and the description Role.Description. The initializer uses Add, so a
        /// duplicate key throws ArgumentException whenever this method runs, which stops every
        /// caller, IsMigrationCompletedAsync included. A key added here reaches the Founder group
        /// automatically, but no other group unless it is also put in that group's list.
        /// </summary>
        public Dictionary<string, string> GetNewRolesToCreate()
        {
            return new Dictionary<string, string>
            {
                // ===== SYSTEM - Code-based: Bắt buộc phải có =====
                {"System.Permission.Manage", "Quản lý Permission Groups"},
                {"System.Role.Manage", "Quản lý Roles"},
                {"System.User.Manage", "Quản lý Users"},
                
                // ===== WIDGET ADMIN =====
                {"WidgetAdmin.Search", "Xem danh mục widget dashboard"},
                {"WidgetAdmin.GetById", "Xem chi tiết widget dashboard"},
                {"WidgetAdmin.CreateOrUpdate", "Tạo/cập nhật widget dashboard"},
                {"WidgetAdmin.Delete", "Xóa widget dashboard"},
                {"WidgetAdmin.ChangeStatus", "Bật/tắt widget dashboard"},
                {"WidgetAdmin.GetPermissionOptions", "Danh sách nhóm quyền cho form widget"},
                
                // ===== BUSINESS - Quyền cơ bản =====
                {"Agency.View", "Xem thông tin đại lý"},
                {"Agency.Create", "Tạo đại lý mới"},
                {"Agency.Update", "Cập nhật thông tin đại lý"},
                {"Agency.Delete", "Xóa đại lý"},
                
                // User management
                {"User.View", "Xem thông tin người dùng"},
                {"User.Create", "Tạo người dùng mới"},
                {"User.Update", "Cập nhật thông tin người dùng"},
                {"User.Delete", "Xóa người dùng"},
                {"User.Search", "Tìm kiếm người dùng"},
                {"User.SearchStaff", "Tìm kiếm nhân viên"},
                
                // Order management
                {"Order.View", "Xem đơn hàng"},
                {"Order.Create", "Tạo đơn hàng mới"},
                {"Order.Update", "Cập nhật đơn hàng"},
                {"Order.Delete", "Xóa đơn hàng"},
                {"Order.Search", "Tìm kiếm đơn hàng"},
                {"Order.Export", "Xuất dữ liệu đơn hàng"},
                
                // Customer management
                {"Customer.View", "Xem thông tin khách hàng"},
                {"Customer.Create", "Tạo khách hàng mới"},
                {"Customer.Update", "Cập nhật thông tin khách hàng"},
                {"Customer.Delete", "Xóa khách hàng"},
                
                // Product management
                {"Product.View", "Xem sản phẩm"},
                {"Product.Create", "Tạo sản phẩm mới"},
                {"Product.Update", "Cập nhật sản phẩm"},
                {"Product.Delete", "Xóa sản phẩm"},
                
                // Post/Content management
                {"Post.View", "Xem bài viết"},
                {"Post.Create", "Tạo bài viết mới"},
                {"Post.Update", "Cập nhật bài viết"},
                {"Post.Delete", "Xóa bài viết"},
                
                // Candidate management (HR)
                {"Candidate.View", "Xem thông tin ứng viên"},
                {"Candidate.Create", "Tạo hồ sơ ứng viên"},
                {"Candidate.Update", "Cập nhật thông tin ứng viên"},
                {"Candidate.Delete", "Xóa hồ sơ ứng viên"},

                // Lead management (Sales/Marketing)
                {"Lead.View", "Xem lead"},
                {"Lead.Create", "Tạo lead mới"},
                {"Lead.Update", "Cập nhật lead"},
                {"Lead.Delete", "Xóa lead"},
                
                // Deploy management
                {"Deploy.View", "Xem thông tin triển khai"},
                {"Deploy.Manage", "Quản lý triển khai"},
                
                // Order finance
                {"OrderFin.View", "Xem tài chính đơn hàng"},
                {"OrderFin.Manage", "Quản lý tài chính đơn hàng"},
                
                // Role management
                {"Role.View", "Xem danh sách roles"},
                {"Role.GetRoles", "Lấy danh sách roles"},
                
                // Report & Analytics
                {"Report.View", "Xem báo cáo"},
                {"Report.Export", "Xuất báo cáo"},

                // Attendance management
                {"Attendance.PunchAsync", "Chấm công"},
                {"Attendance.Search", "Xem chấm công"},
                {"Attendance.ExportToExcel", "Xuất Excel chấm công"},
                {"Attendance.GetMonthlySummary", "Xem tổng hợp công tháng"},
                {"Attendance.GetUserAttendanceDetail", "Xem chi tiết chấm công"},
                {"Attendance.CreateOrUpdateManual", "Chấm công thủ công"},
                {"Attendance.ImportExcel", "Import bảng chấm công"},

                // Evaluation criteria
                {"EvaluationCriteria.Search", "Xem tiêu chí đánh giá"},
                {"EvaluationCriteria.Create", "Tạo tiêu chí đánh giá"},
                {"EvaluationCriteria.Update", "Cập nhật tiêu chí đánh giá"},
                {"EvaluationCriteria.Delete", "Xóa tiêu chí đánh giá"},

                // Driver evaluation
                {"DriverEvaluation.Search", "Xem đánh giá lái xe"},
                {"DriverEvaluation.Create", "Tạo đánh giá lái xe"},
                {"DriverEvaluation.Update", "Cập nhật đánh giá lái xe"},
                {"DriverEvaluation.Delete", "Xóa đánh giá lái xe"},

                // Driver salary scale
                {"DriverSalaryScale.Search", "Xem bảng mức lương lái xe"},
                {"DriverSalaryScale.Create", "Tạo/cập nhật mức lương lái xe"},
                {"DriverSalaryScale.Delete", "Xóa mức lương lái xe"},

                // Salary config
                {"SalaryConfig.Search", "Xem cấu hình lương"},
                {"SalaryConfig.Create", "Tạo/cập nhật cấu hình lương"},

                // Payroll adjustments
                {"PayrollAdjustment.Search", "Xem thưởng/phạt"},
                {"PayrollAdjustment.Create", "Tạo thưởng/phạt"},
                {"PayrollAdjustment.Update", "Cập nhật thưởng/phạt"},
                {"PayrollAdjustment.Delete", "Xóa thưởng/phạt"},

                // Payroll
                {"Payroll.Search", "Xem bảng lương"},
                {"Payroll.Create", "Lập phiếu lương"},
                {"Payroll.Update", "Cập nhật phiếu lương"},
                {"Payroll.ViewOwn", "NLĐ xem phiếu lương của mình"},
                {"Payroll.Confirm", "NLĐ xác nhận/từ chối phiếu lương"},

                // Deposit tracking (report)
                {"DepositTracking.Search", "Xem bảng theo dõi cọc lái xe"},

                // Goods category config
                {"GoodsCategoryConfig.Search", "Xem cấu hình danh mục hàng hóa"},
                {"GoodsCategoryConfig.GetById", "Xem chi tiết cấu hình danh mục hàng hóa"},
                {"GoodsCategoryConfig.CreateOrUpdate", "Tạo/cập nhật cấu hình danh mục hàng hóa"},
                {"GoodsCategoryConfig.Delete", "Xóa cấu hình danh mục hàng hóa"},

                // ==================== ADS (Quảng cáo đa nền tảng) ====================
                {"Ads.Search", "Xem chiến dịch và số liệu quảng cáo"},
                {"Ads.Create", "Tạo chiến dịch quảng cáo (bản nháp trong LADA)"},
                {"Ads.Update", "Cập nhật chiến dịch quảng cáo (bản nháp trong LADA)"},
                {"Ads.Delete", "Xoá chiến dịch quảng cáo trong LADA"},
                {"Ads.Publish", "Đẩy chiến dịch lên nền tảng, đổi ngân sách, bật/tắt quảng cáo"},
                {"Ads.Connection", "Cấu hình kết nối nền tảng quảng cáo (credentials, OAuth)"},

                // ==================== KHO NỘI DUNG (ContentStore, MCP) ====================
                {"ContentStore.Search", "Xem danh sách kho nội dung"},
                {"ContentStore.GetById", "Xem chi tiết bài, chủ đề trong kho nội dung"},
                {"ContentStore.Draft", "Soạn bài nháp trong kho nội dung"},
                {"ContentStore.Edit", "Sửa bài, đổi trạng thái bài trong kho nội dung"},
                {"ContentStore.Approve", "Duyệt / rút lại duyệt bài trong kho nội dung"},
                {"ContentStore.Import", "Nhập bài vào kho nội dung"},
                {"ContentStore.ManageAuthor", "Quản lý tác giả kho nội dung"},
                {"ContentStore.ManageToken", "Quản lý token truy cập MCP kho nội dung"},
                {"ContentStore.ManageAssets", "Quản lý bộ ảnh kho nội dung"},
                {"ContentStore.Publish", "Xuất bản bài từ kho nội dung sang CMS"},
            };
        }

        /// <summary>
        /// Maps each legacy role name to the permission group its users receive. The values must
        /// equal, character for character, the names passed to CreatePermissionAsync, because
        /// MigrateUsersToPermissionGroupsAsync matches them with ==; all nine values here have a
        /// matching group.
        /// </summary>
        public Dictionary<string, string> GetOldRoleToPermissionMapping()
        {
            return new Dictionary<string, string>
            {
                {"Founder", "Founder Permission"},
                {"Co-Founder", "Co-Founder Permission"},
                {"Admin", "Admin Permission"},
                {"HR", "HR Permission"},
                {"Sales", "Sales Permission"},
                {"Driver", "Driver Permission"},
                {"Accountant", "Accountant Permission"},
                {"Marketing", "Marketing Permission"},
                {"Coordinator", "Coordinator Permission"}
            };
        }

        /// <summary>
        /// Creates, one at a time, each role from GetNewRolesToCreate that FindByNameAsync cannot
        /// find, so on a rerun nothing is created and an empty list comes back. The list holds only
        /// roles whose CreateAsync succeeded; a failed IdentityResult raises nothing, so such a
        /// role is simply absent from the list.
        /// </summary>
        public async Task<List<string>> CreateNewRolesAsync()
        {
            var createdRoles = new List<string>();
            var rolesToCreate = GetNewRolesToCreate();

            foreach (var (roleName, description) in rolesToCreate)
            {
                if (await _roleManager.FindByNameAsync(roleName) == null)
                {
                    var role = new Role
                    {
                        Name = roleName,
                        Description = description,
                        CreatedTime = DateTimeOffset.UtcNow,
                        UpdatedTime = DateTimeOffset.UtcNow
                    };

                    var result = await _roleManager.CreateAsync(role);
                    if (result.Succeeded)
                    {
                        createdRoles.Add(roleName);
                    }
                }
            }

            return createdRoles;
        }

        /// <summary>
        /// Creates the nine permission groups in a fixed order and returns their names in that
        /// order. Each group's role names become ids through GetRoleIdsByNamesAsync, which skips
        /// unknown names, so if CreateNewRolesAsync has not run first the groups are created with
        /// empty or partial role sets and no error. Every call asks the service to create all nine
        /// groups again; what happens to groups that already exist is left to that service.
        /// </summary>
        public async Task<List<string>> CreateDefaultPermissionGroupsAsync()
        {
            var createdPermissions = new List<string>();

            // Get all new role names for Founder (has all permissions)
            var allNewRoles = GetNewRolesToCreate().Keys.ToList();
            // Founder takes every key, 103 names with the current table, so it receives up to 103
            // role ids, fewer if some roles failed to create.
            var founderRoleIds = await GetRoleIdsByNamesAsync(allNewRoles);

            // Founder Permission Group - has ALL permissions
            var founderPermission = await _permissionService.CreatePermissionAsync(
                "Founder Permission",
                "Quyền cao nhất - có tất cả quyền trong hệ thống",
                founderRoleIds);
            // The list records the Name on the object the service returns, not the literal passed
            // in.
            createdPermissions.Add(founderPermission.Name);

            // Admin Permission Group
            var adminRoles = new List<string>
            {
                "System.Permission.Manage", "System.Role.Manage", "System.User.Manage",
                "Agency.View", "Agency.Create", "Agency.Update", "Agency.Delete",
                "User.View", "User.Create", "User.Update", "User.Delete", "User.Search", "User.SearchStaff",
                "Order.View", "Order.Create", "Order.Update", "Order.Search", "Order.Export",
                "Customer.View", "Customer.Create", "Customer.Update", "Customer.Delete",
                "Role.View", "Role.GetRoles",
                "Report.View", "Report.Export",
                "GoodsCategoryConfig.Search", "GoodsCategoryConfig.GetById", "GoodsCategoryConfig.CreateOrUpdate", "GoodsCategoryConfig.Delete"
            };
            // Admin is not given Order.Delete, Payroll, Attendance, Ads, Widget or Deploy rights.
            // Only Founder holds all of those, through its full list.
            var adminRoleIds = await GetRoleIdsByNamesAsync(adminRoles);
            // The same adminRoleIds list is passed again for the Co-Founder group below, so any
            // change to adminRoles applies to both groups.
            var adminPermission = await _permissionService.CreatePermissionAsync(
                "Admin Permission",
                "Quyền quản trị - quản lý hệ thống và người dùng",
                adminRoleIds);
            createdPermissions.Add(adminPermission.Name);

            // Co-Founder Permission Group - the Admin rights, as the role checks treat Co-Founder
            // like Admin
            var coFounderPermission = await _permissionService.CreatePermissionAsync(
                "Co-Founder Permission",
                "Quyền đồng sáng lập - quản lý hệ thống và người dùng",
                adminRoleIds);
            createdPermissions.Add(coFounderPermission.Name);

            // HR Permission Group
            var hrRoles = new List<string>
            {
                "User.View", "User.Create", "User.Update", "User.SearchStaff",
                "Candidate.View", "Candidate.Create", "Candidate.Update", "Candidate.Delete",
                "Role.View", "Role.GetRoles",
                // HR Phase 1
                "EvaluationCriteria.Search", "EvaluationCriteria.Create", "EvaluationCriteria.Update", "EvaluationCriteria.Delete",
                "DriverEvaluation.Search", "DriverEvaluation.Create", "DriverEvaluation.Update", "DriverEvaluation.Delete",
                "DriverSalaryScale.Search", "DriverSalaryScale.Create", "DriverSalaryScale.Delete",
                "SalaryConfig.Search", "SalaryConfig.Create",
                "PayrollAdjustment.Search", "PayrollAdjustment.Create", "PayrollAdjustment.Update", "PayrollAdjustment.Delete",
                // HR Phase 2: Attendance
                "Attendance.Search", "Attendance.GetMonthlySummary", "Attendance.GetUserAttendanceDetail",
                "Attendance.CreateOrUpdateManual", "Attendance.ImportExcel",
                "DepositTracking.Search"
            };
            // HR holds 33 names covering staff, candidates, evaluations, salary settings,
            // adjustments and attendance, but no Payroll names and not Attendance.ExportToExcel,
            // which the Accountant group does have.
            var hrRoleIds = await GetRoleIdsByNamesAsync(hrRoles);
            var hrPermission = await _permissionService.CreatePermissionAsync(
                "HR Permission",
                "Quyền nhân sự - quản lý nhân viên và ứng viên",
                hrRoleIds);
            createdPermissions.Add(hrPermission.Name);

            // Sales Permission Group
            var salesRoles = new List<string>
            {
                "Customer.View", "Customer.Create", "Customer.Update", "Customer.Delete",
                "Lead.View", "Lead.Create", "Lead.Update", "Lead.Delete",
                "Order.View", "Order.Create", "Order.Update", "Order.Search", "User.View"
            };
            var salesRoleIds = await GetRoleIdsByNamesAsync(salesRoles);
            var salesPermission = await _permissionService.CreatePermissionAsync(
                "Sales Permission",
                "Quyền bán hàng - quản lý khách hàng và đơn hàng",
                salesRoleIds);
            createdPermissions.Add(salesPermission.Name);

            // Driver Permission Group
            var driverRoles = new List<string>
            {
                "Order.View", "User.View"
                , "Payroll.ViewOwn", "Payroll.Confirm"
                , "Attendance.PunchAsync"
            };
            // Payroll.ViewOwn, Payroll.Confirm and Attendance.PunchAsync appear in no group but
            // this one and Founder, so only drivers and founders get these self-service rights
            // through groups.
            var driverRoleIds = await GetRoleIdsByNamesAsync(driverRoles);
            var driverPermission = await _permissionService.CreatePermissionAsync(
                "Driver Permission",
                "Quyền tài xế - xem đơn hàng và thông tin cá nhân",
                driverRoleIds);
            createdPermissions.Add(driverPermission.Name);

            // Accountant Permission Group
            var accountantRoles = new List<string>
            {
                "OrderFin.View", "OrderFin.Manage", "Order.View", "Order.Search",
                "Report.View", "Report.Export",
                "Payroll.Search", "Payroll.Create", "Payroll.Update",
                "PayrollAdjustment.Search", "PayrollAdjustment.Create", "PayrollAdjustment.Update", "PayrollAdjustment.Delete",
                "SalaryConfig.Search", "SalaryConfig.Create",
                "Attendance.Search", "Attendance.ExportToExcel", "Attendance.GetMonthlySummary", "Attendance.GetUserAttendanceDetail",
                "Attendance.CreateOrUpdateManual", "Attendance.ImportExcel",
                "DepositTracking.Search"
            };
            var accountantRoleIds = await GetRoleIdsByNamesAsync(accountantRoles);
            var accountantPermission = await _permissionService.CreatePermissionAsync(
                "Accountant Permission",
                "Quyền kế toán - quản lý tài chính và báo cáo",
                accountantRoleIds);
            createdPermissions.Add(accountantPermission.Name);

            // Marketing Permission Group
            var marketingRoles = new List<string>
            {
                "Post.View", "Post.Create", "Post.Update", "Post.Delete",
                "Product.View", "Product.Create", "Product.Update",
                "Lead.View", "Lead.Create", "Lead.Update",
                "Ads.Search", "Ads.Create", "Ads.Update", "Ads.Delete",
                "Report.View"
            };
            // Ads.Publish, Ads.Connection and every ContentStore name are left out here and appear
            // in no group except Founder.
            var marketingRoleIds = await GetRoleIdsByNamesAsync(marketingRoles);
            var marketingPermission = await _permissionService.CreatePermissionAsync(
                "Marketing Permission",
                "Quyền marketing - quản lý nội dung và chiến dịch quảng cáo (không bao gồm quyền đẩy lên nền tảng)",
                marketingRoleIds);
            createdPermissions.Add(marketingPermission.Name);

            // Coordinator Permission Group
            var coordinatorRoles = new List<string>
            {
                "Deploy.View", "Deploy.Manage", "Order.View", "Order.Search"
            };
            var coordinatorRoleIds = await GetRoleIdsByNamesAsync(coordinatorRoles);
            var coordinatorPermission = await _permissionService.CreatePermissionAsync(
                "Coordinator Permission",
                "Quyền điều phối - triển khai và theo dõi đơn hàng",
                coordinatorRoleIds);
            createdPermissions.Add(coordinatorPermission.Name);

            return createdPermissions;
        }

        /// <summary>
        /// Resolves names to ids with one FindByNameAsync per name, in input order. Names with no
        /// role are skipped without error, so the result can be shorter than the input; for
        /// example, if Payroll.Confirm were missing, the five driver names would give four ids. An
        /// empty input gives an empty list, and a repeated name would give a repeated id.
        /// </summary>
        private async Task<List<int>> GetRoleIdsByNamesAsync(List<string> roleNames)
        {
            var roleIds = new List<int>();
            foreach (var roleName in roleNames)
            {
                var role = await _roleManager.FindByNameAsync(roleName);
                if (role != null)
                {
                    roleIds.Add(role.Id);
                }
            }
            return roleIds;
        }

        /// <summary>
        /// Walks the nine legacy roles in turn, gives each of their users the matching group, and
        /// returns how many assignments were made. It needs the groups created first; if none
        /// exist, it returns 0 and changes nothing.
        /// </summary>
        public async Task<int> MigrateUsersToPermissionGroupsAsync()
        {
            int migratedCount = 0;
            var roleMapping = GetOldRoleToPermissionMapping();

            foreach (var (oldRoleName, permissionName) in roleMapping)
            {
                var usersInOldRole = await _userManager.GetUsersInRoleAsync(oldRoleName);
                // The full group list is read again on each of the nine passes. If no group's Name
                // equals the mapped name exactly, that legacy role's users are skipped and not
                // counted.
                var permissions = await _permissionService.GetAllPermissionsAsync();
                var permission = permissions.FirstOrDefault(p => p.Name == permissionName);

                if (permission != null)
                {
                    foreach (var user in usersInOldRole)
                    {
                        // Only migrate if user doesn't have a permission set
                        if (!user.PermissionId.HasValue)
                        {
                            await _permissionService.AssignPermissionToUserAsync(user.Id, permission.Id);
                            migratedCount++;
                        }
                    }
                }
            }

            return migratedCount;
        }

        /// <summary>
        /// Reports true only when at least one permission group exists and the first five role
        /// names from GetNewRolesToCreate can be found. It does not check the other roles, which
        /// groups exist, or whether users were migrated, so a partly finished run can still report
        /// true.
        /// </summary>
        public async Task<bool> IsMigrationCompletedAsync()
        {
            // Check if we have any permissions defined
            var permissions = await _permissionService.GetAllPermissionsAsync();
            if (!permissions.Any())
            {
                return false;
            }

            // Check if a couple of representative new roles exist
            var newRolesToCreate = GetNewRolesToCreate().Keys;
            // Take(5) checks whichever five keys the dictionary enumerates first; if any one of
            // them is missing, the answer is false at once.
            foreach (var roleName in newRolesToCreate.Take(5))
            {
                if (await _roleManager.FindByNameAsync(roleName) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the three steps in the order they depend on: roles, then groups, then user
        /// assignment. Any exception is caught and turned into a failed result instead of being
        /// rethrown. This method does not undo steps that finished before the failure, and fields
        /// already set, such as CreatedRoles, keep their values in the failed result.
        /// </summary>
        public async Task<MigrationResult> RunFullMigrationAsync()
        {
            var result = new MigrationResult();

            try
            {
                result.CreatedRoles = await CreateNewRolesAsync();
                result.CreatedPermissions = await CreateDefaultPermissionGroupsAsync();
                result.MigratedUsers = await MigrateUsersToPermissionGroupsAsync();
                result.Success = true;
                // Sample message: "Created 0 roles, 9 permissions, migrated 0 users" on a rerun
                // where every role already existed.
                result.Message = $"Migration completed successfully. Created {result.CreatedRoles.Count} roles, {result.CreatedPermissions.Count} permissions, migrated {result.MigratedUsers} users.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Only the outer exception's Message is recorded; inner exception details are not
                // copied into Errors or Message.
                result.Errors.Add(ex.Message);
                result.Message = $"Migration failed: {ex.Message}";
            }

            return result;
        }
    }
}

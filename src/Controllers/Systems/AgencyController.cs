/*
 * Serves the HTTP endpoints for agencies (branches), and limits every call to the caller's scope.
 * GetCurrentAgencyHierarchyAsync works out that scope on each call: null means unrestricted,
 * otherwise it is a list of allowed agency ids. Search and ExportCoverage pass the scope to their
 * service. AutoComplete and GetTree filter the service's result afterwards. Single-record
 * endpoints call IsAgencyInScopeAsync before delegating, and write endpoints first stamp the
 * caller's id and user name onto the model. A refused request gets HTTP 200 with a BaseResult
 * carrying Result.Error, so clients must read Result rather than the status code.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class AgencyController : ControllerBase
    {
        /// <summary>
        /// Used both for agency data and for expanding an agency id into its descendant ids during
        /// scope checks.
        /// </summary>
        private readonly IAgencyService _agencyService;
        private readonly IUserService _userService;
        /// <summary>
        /// Consulted only to test for the "Founder" role.
        /// </summary>
        private readonly IUserRoleResolver _roleResolver;
        /// <summary>
        /// Used only by ExportCoverage.
        /// </summary>
        private readonly IAgencyCoverageExcelService _coverageExcelService;

        public AgencyController(
            IAgencyService agencyService,
            IUserService userService,
            IUserRoleResolver roleResolver,
            IAgencyCoverageExcelService coverageExcelService)
        {
            _agencyService = agencyService;
            _userService = userService;
            _roleResolver = roleResolver;
            _coverageExcelService = coverageExcelService;
        }

        /// <summary>
        /// Lấy danh sách AgencyId trong phạm vi của user hiện tại.
        /// Founder (gốc) → null (xem tất cả). Chi nhánh con → chỉ xem cây phía dưới chi nhánh mình.
        /// </summary>
        private async Task<List<int>?> GetCurrentAgencyHierarchyAsync()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            if (roles.Contains("Founder"))
                return null; // Thành viên gốc xem tất cả

            // A user whose stored agency id is 0 or less is treated as having no branch.
            var currentAgencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            if (currentAgencyId > 0)
                return await _agencyService.GetAgencyWithDescendantIdsAsync(currentAgencyId);

            // An empty list, unlike null, denies everything: IsAgencyInScopeAsync returns false
            // for every id, and AutoComplete and GetTree filter their results down to nothing.
            return new List<int>();
        }

        /// <summary>
        /// Kiểm tra agencyId có nằm trong phạm vi của user hiện tại không.
        /// </summary>
        private async Task<bool> IsAgencyInScopeAsync(int agencyId)
        {
            // Each call repeats the role and hierarchy lookups. For example, if the hierarchy
            // comes back as [5, 8, 9], then id 9 passes and id 12 fails.
            var allowedIds = await GetCurrentAgencyHierarchyAsync();
            if (allowedIds == null) return true; // Founder xem tất cả
            return allowedIds.Contains(agencyId);
        }
        [HttpPost("Search")]
        [Authorize(Roles = "Agency.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var allowedIds = await GetCurrentAgencyHierarchyAsync();
            // Scope filtering for Search happens inside the service, which receives null for a
            // Founder.
            var result = await _agencyService.Search(param, allowedIds);
            return Ok(result);
        }
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Agency.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] AgencyModel agencyModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var currentUser = UserHelper.GetCurrentUser(User);
            // Overwrites any UpdatedBy or UpdatedByUserName sent by the client, so the audit
            // fields always come from the authenticated user.
            agencyModel.UpdatedBy = currentUser.UserId;
            agencyModel.UpdatedByUserName = currentUser.UserName;
            
            // Rejects a request whose claims produce no positive user id or no user name.
            if (agencyModel.UpdatedBy <= 0 || string.IsNullOrEmpty(agencyModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Kiểm tra quyền: chỉ được sửa chi nhánh nằm trong cây phía dưới mình
            if (agencyModel.Id > 0 && !await IsAgencyInScopeAsync(agencyModel.Id))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền chỉnh sửa chi nhánh này"
                });
            }

            var result = await _agencyService.CreateOrUpdate(agencyModel);
            return Ok(result);
        }
        [HttpGet("GetById")]
        [Authorize(Roles = "Agency.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // Kiểm tra quyền: chỉ được xem chi nhánh nằm trong cây phía dưới mình
            if (!await IsAgencyInScopeAsync(id))
            {
                // An out-of-scope id returns an empty AgencyModel, so the caller cannot tell a
                // forbidden agency from a missing one.
                return Ok(new AgencyModel()); // Trả về rỗng thay vì lỗi
            }

            var result = await _agencyService.GetById(id);
            return Ok(result);
        }
        [HttpGet("AutoComplete")]
        [Authorize(Roles = "Agency.AutoComplete")]
        public async Task<IActionResult> AutoComplete(string keyword = "")
        {
            var allowedIds = await GetCurrentAgencyHierarchyAsync();
            // The service receives only the keyword. Scope is applied in memory afterwards, and a
            // Founder (null scope) gets the list unfiltered.
            var result = await _agencyService.AutoComplete(keyword);
            if (allowedIds != null)
            {
                result = result.Where(a => allowedIds.Contains(a.Id)).ToList();
            }
            return Ok(result);
        }
        [HttpDelete("Delete")]
        [Authorize(Roles = "Agency.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // This is the only endpoint here that null-checks currentUser. The whole user object
            // is later passed to the service's Delete.
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Kiểm tra quyền: chỉ được xóa chi nhánh nằm trong cây phía dưới mình
            if (!await IsAgencyInScopeAsync(id))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền xóa chi nhánh này"
                });
            }

            var result = await _agencyService.Delete(id, currentUser);
            return Ok(result);
        }
        [HttpPut("UpdateStatus")]
        [Authorize(Roles = "Agency.UpdateStatus")]
        public async Task<IActionResult> UpdateStatus([FromBody] AgencyStatusModel agencyStatusModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var currentUser = UserHelper.GetCurrentUser(User);
            agencyStatusModel.UpdatedBy = currentUser.UserId;
            agencyStatusModel.UpdatedByUserName = currentUser.UserName;
            
            if (agencyStatusModel.UpdatedBy <= 0 || string.IsNullOrEmpty(agencyStatusModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Kiểm tra quyền: chỉ được cập nhật chi nhánh trong cây phía dưới mình
            if (!await IsAgencyInScopeAsync(agencyStatusModel.Id))
            {
                return Ok(new BaseResult
                {
                    Result = Result.Error,
                    Message = "Bạn không có quyền cập nhật trạng thái chi nhánh này"
                });
            }

            var result = await _agencyService.UpdateStatus(agencyStatusModel);
            return Ok(result);
        }
        [HttpGet("GetTree")]
        [Authorize(Roles = "Agency.GetTree")]
        public async Task<IActionResult> GetTree(string keyword = "")
        {
            var allowedIds = await GetCurrentAgencyHierarchyAsync();
            var result = await _agencyService.GetTree(keyword);

            // Nếu không phải Founder, chỉ lọc trong những nhánh được phép
            if (allowedIds != null)
            {
                // Filtering works node by node on Id. With scope [5, 8, 9], a tree containing 1, 5
                // and 8 keeps only 5 and 8, so nodes above the user's branch are dropped.
                result = result.Where(a => allowedIds.Contains(a.Id)).ToList();
            }

            return Ok(result);
        }

        /// <summary>
        /// Xuất Excel tổng hợp phạm vi hoạt động của các chi nhánh trong phạm vi user hiện tại
        /// </summary>
        [HttpPost("ExportCoverage")]
        [Authorize(Roles = "Agency.Search")]
        public async Task<IActionResult> ExportCoverage()
        {
            try
            {
                var allowedIds = await GetCurrentAgencyHierarchyAsync();
                var result = await _coverageExcelService.ExportAsync(allowedIds);
                // Only Result.Success maps to HTTP 200; any other result from the export service
                // is returned as HTTP 400 with the same body.
                if (result.Result == Result.Success)
                    return Ok(result);
                else
                    return BadRequest(result);
            }
            catch (Exception ex)
            {
                // An exception thrown during the scope lookup or the export becomes HTTP 500, with
                // Result.Exception and the exception's message appended to the text.
                return StatusCode(500, new AgencyCoverageExcelResult
                {
                    Result = Result.Exception,
                    Message = "Lỗi hệ thống: " + ex.Message
                });
            }
        }
    }
}

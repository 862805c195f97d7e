/*
 * Exposes category operations over HTTP to signed-in callers, with each action gated by its own
 * role. Every action hands its work to the category service and returns that result with 200 OK.
 * CreateOrUpdate first checks the model and stamps it with the current user before calling the
 * service.
 */
using System.Security.Claims;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Controllers.Cms
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CategoryController : ControllerBase
    {
        private readonly ICategoryService _categoryService;

        public CategoryController(ICategoryService categoryService)
        {
            _categoryService = categoryService;
        }
        [HttpPost("Search")]
        [Authorize(Roles = "Category.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var rs = await _categoryService.Search(param);
            return Ok(rs);
        }
        [HttpGet("GetTree")]
        [Authorize(Roles = "Category.GetTree")]
        public async Task<IActionResult> GetTree(string keyword = "", ContentType contentType = ContentType.Post)
        {
            var rs = await _categoryService.GetTree(keyword, contentType);
            return Ok(rs);
        }
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Category.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] CategoryModel categoryModel)
        {
            CategoryResult rs = new CategoryResult();
            // An invalid body returns 400 with the model errors before any user lookup happens.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var user = UserHelper.GetCurrentUser(User);
            // Overwrites any UpdatedBy values sent by the client with the caller's own identity.
            categoryModel.UpdatedBy = user.UserId;
            categoryModel.UpdatedByUserName = user.UserName;
            // A non-positive id or empty name means the user could not be identified. The error
            // still comes back as 200 OK, so clients must check Result.
            if (categoryModel.UpdatedBy <= 0 || string.IsNullOrEmpty(categoryModel.UpdatedByUserName))
            {
                rs.Result = Result.Error;
                rs.Message = "Không xác định được người dùng " + user.UserId + " - " + user.UserName + " ";
                return Ok(rs);
            }
            rs = await _categoryService.CreateOrUpdate(categoryModel);
            return Ok(rs);
        }
        [HttpGet("GetById")]
        [Authorize(Roles = "Category.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var rs = await _categoryService.GetById(id);
            return Ok(rs);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Category.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // The id comes from the query string, and the service result is returned unchanged.
            var rs = await _categoryService.Delete(id);
            return Ok(rs);
        }

    }
}

/*
 * Provides product endpoints for search, read, save and delete, plus two editor lookups: a block
 * profile and route city options. Each action hands its input to IProductService and returns the
 * result in a 200 response. The exception is a save whose body fails validation or whose caller
 * has no resolvable id and name; that returns 400.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ProductController : ControllerBase
{
    #region methods

    private readonly IProductService _productService;

    public ProductController(IProductService productService)
    {
        _productService = productService;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "Product.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _productService.Search(param);
        return Ok(result);
    }

    [HttpGet("GetById")]
    [Authorize(Roles = "Product.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _productService.GetById(id);
        return Ok(result);
    }

    /// <summary>
    /// This action is synchronous, unlike the others, and GetBlockProfile takes no input. Either
    /// listed role grants access.
    /// </summary>
    [HttpGet("BlockProfile")]
    [Authorize(Roles = "Product.GetById,Product.CreateOrUpdate")]
    public IActionResult BlockProfile()
        => Ok(_productService.GetBlockProfile());

    /// <summary>
    /// name binds from the query string, as in api/Product/RouteCityOptions?name=Ha, and goes to
    /// the service unchanged.
    /// </summary>
    [HttpGet("RouteCityOptions")]
    [Authorize(Roles = "Product.GetById,Product.CreateOrUpdate")]
    public async Task<IActionResult> RouteCityOptions([FromQuery] string name)
    {
        var result = await _productService.RouteCityOptions(name);
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Product.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] ProductModel ProductModel)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The claims-derived editor fields overwrite the body values before the identity check
        // below reads them.
        var user = UserHelper.GetCurrentUser(User);
        ProductModel.UpdatedBy = user.UserId;
        ProductModel.UpdatedByUserName = user.UserName;

        if (ProductModel.UpdatedBy <= 0 || string.IsNullOrEmpty(ProductModel.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _productService.CreateOrUpdate(ProductModel);

        return Ok(result);
    }

    /// <summary>
    /// id binds from the query string, and the service's DeleteAsync result is returned as is.
    /// </summary>
    [HttpDelete("Delete")]
    [Authorize(Roles = "Product.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _productService.DeleteAsync(id);
        return Ok(result);
    }

    #endregion methods
}

/*
 * HTTP endpoints for the agency discount price table. They let a user download an Excel template,
 * preview and import a filled file as a new version, read versions and single ward lines, add or
 * edit lines in the current version, and export an order form. Each action checks its roles,
 * checks uploads with RejectUpload, builds an actor from the signed-in user where a write or
 * export is recorded, and hands the work to the price service. Shared helpers turn the service's
 * result codes into HTTP statuses, and file results into downloads. The same result maps to
 * different statuses in different actions.
 */
using System.Net;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace Soldevel.BackEnd.Controllers.Network;

/// <summary>Giá chiết khấu cho Đại lý.</summary>
[Route("api/FranchisePrice")]
[ApiController]
[Authorize]
public class FranchisePriceController : ControllerBase
{
    /// <summary>
    /// Authorize(Roles) treats a comma-separated list as "any of", so a user with only the Manage
    /// role can also reach every export endpoint.
    /// </summary>
    private const string ExportRoles = "FranchisePrice.Export,FranchisePrice.Manage";

    /// <summary>
    /// Works out to 10,485,760 bytes. RequestSizeLimit caps the whole request body, multipart
    /// overhead included, while RejectUpload checks the file's own length against the same number.
    /// </summary>
    private const long MaxUploadBytes = 10 * 1024 * 1024L;

    private readonly IFranchisePriceService _service;
    // Permission theo function FranchisePrice — quyền chi tiết ĐỘNG nên không dùng [Authorize(Roles)].
    private readonly IUserRoleResolver _roleResolver;

    public FranchisePriceController(IFranchisePriceService service, IUserRoleResolver roleResolver)
    {
        _service = service;
        _roleResolver = roleResolver;
    }

    /// <summary>Quyền hiển thị 2 nút điều hướng.</summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        // Roles come from the resolver for the current user id rather than from the token's role
        // claims. The action needs only an authenticated user, so the client can ask which buttons
        // to show before any role check.
        var roles = await _roleResolver.GetRolesAsync(UserHelper.GetCurrentUser(User).UserId);
        var flags = FranchisePriceNavPermissions.Resolve(roles);
        return Ok(new { canManage = flags.CanManage, canExport = flags.CanExport });
    }

    /// <summary>Danh sách tỉnh được import.</summary>
    [HttpGet("template/provinces")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<List<FranchisePriceProvinceItem>>> GetTemplateProvinces()
    {
        var list = await _service.GetTemplateProvincesAsync();
        return Ok(list);
    }

    /// <summary>Tải file mẫu Excel.</summary>
    [HttpGet("template")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<IActionResult> DownloadTemplate([FromQuery] int[] provinceIds)
    {
        // A missing query list becomes an empty array, so the service never receives null; what an
        // empty list means is up to the service.
        var result = await _service.BuildTemplateAsync(provinceIds ?? Array.Empty<int>());
        return FileOrError(result);
    }

    /// <summary>Soát file import trước khi ghi.</summary>
    [HttpPost("preview")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    [RequestSizeLimit(MaxUploadBytes)]
    public async Task<ActionResult<FranchisePriceImportResult>> Preview(IFormFile file)
    {
        // The upload is checked before its stream is opened. A rejected file gets a 400 with a
        // Warning result and never reaches the service.
        var rejection = RejectUpload(file);
        if (rejection != null)
        {
            return BadRequest(rejection);
        }

        // With await using, the stream is disposed only after the service call finishes, so the
        // service must read everything it needs before it returns.
        await using var stream = file.OpenReadStream();
        var result = await _service.PreviewAsync(stream);
        // Preview maps every non-Success result, Error included, to 400. Import below sends Error
        // to 500 instead.
        return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
    }

    /// <summary>Import file → tạo phiên bản mới.</summary>
    [HttpPost("import")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    [RequestSizeLimit(MaxUploadBytes)]
    public async Task<ActionResult<FranchisePriceImportResult>> Import(IFormFile file)
    {
        var rejection = RejectUpload(file);
        if (rejection != null)
        {
            return BadRequest(rejection);
        }

        await using var stream = file.OpenReadStream();
        // The original file name and the acting user are passed along so the service can record
        // them with the new version.
        var result = await _service.ImportAsync(stream, file.FileName, Actor());
        // Success gives 200 and Error gives 500. Any other result, such as Warning, gives 400 with
        // the same result body.
        return result.Result switch
        {
            Lada.Framework.DTO.Result.Success => Ok(result),
            Lada.Framework.DTO.Result.Error => StatusCode((int)HttpStatusCode.InternalServerError, result),
            _ => BadRequest(result)
        };
    }

    /// <summary>Danh sách phiên bản đã import.</summary>
    [HttpGet("versions")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<List<FranchisePriceVersionItem>>> GetVersions()
    {
        var list = await _service.GetVersionsAsync();
        return Ok(list);
    }

    /// <summary>Phiên bản hiện hành.</summary>
    [HttpGet("current")]
    [Authorize(Roles = ExportRoles)]
    public async Task<ActionResult<FranchisePriceVersionItem>> GetCurrent()
    {
        var item = await _service.GetCurrentAsync();
        // A null result means there is no current version and gives 204 with no body rather than
        // 404, so the client can show an empty state.
        return item == null ? NoContent() : Ok(item);
    }

    /// <summary>Tỉnh có giá trong phiên bản hiện hành.</summary>
    [HttpGet("export/provinces")]
    [Authorize(Roles = ExportRoles)]
    public async Task<ActionResult<List<FranchisePriceProvinceItem>>> GetExportProvinces()
    {
        var list = await _service.GetExportProvincesAsync();
        return Ok(list);
    }

    /// <summary>Chọn phường/xã theo tỉnh cho phiếu đặt hàng.</summary>
    [HttpPost("export/wards")]
    [Authorize(Roles = ExportRoles)]
    public async Task<ActionResult<SmartTableResult<FranchisePriceWardItem>>> SearchWards([FromBody] SmartTableParam param)
    {
        var result = await _service.SearchWardsAsync(param);
        return Ok(result);
    }

    /// <summary>Xuất file phiếu.</summary>
    [HttpPost("export")]
    [Authorize(Roles = ExportRoles)]
    public async Task<IActionResult> Export([FromBody] FranchisePriceExportModel model)
    {
        var result = await _service.ExportAsync(model, Actor());
        return FileOrError(result);
    }

    /// <summary>Xem một dòng giá theo xã.</summary>
    [HttpGet("lines/{wardId:int}")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<FranchisePriceLineItem>> GetLine(int wardId)
    {
        var item = await _service.GetLineAsync(wardId);
        // A missing line gives 404 with a Warning body carrying a readable message instead of an
        // empty 404.
        return item == null
            ? NotFound(new Lada.Framework.DTO.BaseResult { Result = Lada.Framework.DTO.Result.Warning, Message = "Phường, xã này không có giá trong phiên bản hiện hành." })
            : Ok(item);
    }

    /// <summary>Phường/xã của tỉnh chưa có trong giá hiện hành.</summary>
    [HttpGet("lines/unpriced-wards")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<List<FranchisePriceCatalogWardItem>>> GetUnpricedWards([FromQuery] int provinceId)
    {
        var list = await _service.GetUnpricedWardsAsync(provinceId);
        return Ok(list);
    }

    /// <summary>Thêm một phường/xã vào bảng giá hiện hành.</summary>
    [HttpPost("lines")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<FranchisePriceLineResult>> CreateLine([FromBody] FranchisePriceLineModel model)
    {
        var result = await _service.CreateLineAsync(model, Actor());
        return LineResult(result);
    }

    /// <summary>Sửa giá một phường/xã trong bảng giá hiện hành.</summary>
    [HttpPut("lines/{wardId:int}")]
    [Authorize(Roles = "FranchisePrice.Manage")]
    public async Task<ActionResult<FranchisePriceLineResult>> UpdateLine(int wardId, [FromBody] FranchisePriceLineModel model)
    {
        var result = await _service.UpdateLineAsync(wardId, model, Actor());
        return LineResult(result);
    }

    /// <summary>
    /// Shares the status mapping used by Import: Success is 200, Error is 500, anything else is
    /// 400, and the body is always the full result.
    /// </summary>
    private ActionResult<FranchisePriceLineResult> LineResult(FranchisePriceLineResult result)
    {
        return result.Result switch
        {
            Lada.Framework.DTO.Result.Success => Ok(result),
            Lada.Framework.DTO.Result.Error => StatusCode((int)HttpStatusCode.InternalServerError, result),
            _ => BadRequest(result)
        };
    }

    /// <summary>
    /// Reads the signed-in user on each call. A null user name becomes an empty string, so the
    /// actor always holds a non-null name.
    /// </summary>
    private FranchisePriceActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        return new FranchisePriceActor(user.UserId, user.UserName ?? string.Empty);
    }

    /// <summary>
    /// A non-Success result or null Content gives 400 with only Result and Message copied into a
    /// plain BaseResult, so other fields on the file result are not sent.
    /// </summary>
    private IActionResult FileOrError(FranchisePriceFileResult result)
    {
        if (result.Result != Lada.Framework.DTO.Result.Success || result.Content == null)
        {
            return BadRequest(new Lada.Framework.DTO.BaseResult
            {
                Result = result.Result,
                Message = result.Message
            });
        }

        // no-store keeps the generated file out of caches. nosniff makes the browser use the
        // declared content type instead of guessing from the bytes.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        return File(result.Content, result.ContentType, result.FileName);
    }

    /// <summary>
    /// Returns null when the upload is acceptable, otherwise a Warning result. The checks run in
    /// order: missing or empty, too large, wrong extension.
    /// </summary>
    private static FranchisePriceImportResult? RejectUpload(IFormFile? file)
    {
        if (file == null || file.Length == 0)
        {
            return new FranchisePriceImportResult { Result = Lada.Framework.DTO.Result.Warning, Message = "Chưa chọn file." };
        }

        if (file.Length > MaxUploadBytes)
        {
            return new FranchisePriceImportResult { Result = Lada.Framework.DTO.Result.Warning, Message = "File quá 10 MB." };
        }

        // Only the client-supplied name is checked, case-insensitively: "Prices.XLSX" passes,
        // while "prices.xls" or a name with no extension is rejected.
        if (!string.Equals(Path.GetExtension(file.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            return new FranchisePriceImportResult { Result = Lada.Framework.DTO.Result.Warning, Message = "Chỉ nhận file .xlsx theo file mẫu của hệ thống." };
        }

        return null;
    }
}

/*
 * Imports Markdown articles, either uploaded as files or named by a folder path, through
 * IContentImportService. A dry run passes 200 and a real import passes 201.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentImportController : ContentStoreControllerBase
{
    private readonly IContentImportService _service;

    public ContentImportController(IContentImportService service)
    {
        _service = service;
    }

    // Không ai dán JSON metadata — import là kéo file .md.
    // dryRun=true: phân tích, trả preview + cảnh báo, không tạo bản nào.
    [HttpPost("Upload")]
    [Authorize(Roles = "ContentStore.Import")]
    [RequestSizeLimit(60L * 524288)]
    public async Task<IActionResult> Upload([FromForm] List<IFormFile> files, [FromQuery] bool dryRun = false)
    {
        if (files == null || files.Count == 0)
            return BadRequest(ContentStoreResult<ContentImportResultModel>.Fail(
                "VALIDATION_ERROR", "Không có file nào được nộp"));

        if (files.Count > 60)
            return StatusCode(413, ContentStoreResult<ContentImportResultModel>.Fail(
                "PAYLOAD_TOO_LARGE",
                $"Một lượt nhập tối đa {60} file, lượt này có {files.Count}"));

        var payload = new List<ContentImportFile>();
        foreach (var f in files)
        {
            // Null and zero-length entries are skipped, not rejected, so a batch made only of
            // empty files reaches the service as an empty list.
            if (f == null || f.Length == 0)
                continue;

            // GetFileName drops any directory part the client sent, so "notes/a.md" becomes
            // "a.md". A null name becomes empty and then fails the extension check.
            string name = Path.GetFileName(f.FileName ?? string.Empty);
            if (!name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                return BadRequest(ContentStoreResult<ContentImportResultModel>.Fail(
                    "VALIDATION_ERROR",
                    $"Chỉ nhận file {".md"}, nhận được \"{name}\""));
            // Checks run file by file, so the first bad file rejects the whole request and files
            // already read are discarded unused.
            if (f.Length > 524288)
                return StatusCode(413, ContentStoreResult<ContentImportResultModel>.Fail(
                    "PAYLOAD_TOO_LARGE",
                    $"File \"{name}\" nặng {f.Length:N0} byte, vượt giới hạn {524288:N0}"));

            using var reader = new StreamReader(f.OpenReadStream());
            payload.Add(new ContentImportFile { FileName = name, Content = await reader.ReadToEndAsync() });
        }

        var result = await _service.Import(payload, Actor(), dryRun);
        return FromResult(result, statusCode: dryRun ? 200 : 201);
    }

    // Bản desktop đọc thư mục theo đường dẫn — cùng parser, cùng quy tắc với Upload.
    [HttpPost("Folder")]
    [Authorize(Roles = "ContentStore.Import")]
    public async Task<IActionResult> Folder([FromBody] ContentImportFolderModel model)
    {
        var result = await _service.ImportFolder(model, Actor());
        // A null model counts as not a dry run, so 201 is passed.
        return FromResult(result, statusCode: model != null && model.DryRun ? 200 : 201);
    }
}

/*
 * Saves an EPPlus workbook to disk under a configured root and reports where it went: the area and
 * each folder segment are reduced to plain ASCII pieces, the file name gets a local timestamp to
 * the second, and the same relative path is used for the disk location and the returned URL.
 * Failures are caught and come back as an error result with the exception message rather than
 * being thrown.
 */
using System.Text.RegularExpressions;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Workbooks go below ExcelExport:RootPath (default "wwwroot/exports") in the area's folder, where
/// the download endpoints look for them by file name; their address is
/// ExcelExport:BaseUrl (default "/exports") followed by the same relative path.
/// </summary>
public class ExcelFileService : IExcelFileService
{
    /// <summary>
    /// Each run of characters other than ASCII letters, digits, underscore and hyphen becomes a
    /// single hyphen; for example "a b..c" gives "a-b-c".
    /// </summary>
    private static readonly Regex UnsafeChars = new(@"[^A-Za-z0-9_\-]+", RegexOptions.Compiled);

    private readonly IConfiguration _configuration;
    private readonly ILogger<ExcelFileService>? _logger;

    public ExcelFileService(IConfiguration configuration, ILogger<ExcelFileService>? logger = null)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<ExcelFileResult> SaveExcelFileAsync(ExcelPackage package, string fileName, string area, string? folderPath = null)
    {
        var result = new ExcelFileResult();
        if (package == null)
        {
            result.Result = Result.Error;
            result.Message = "Không có dữ liệu Excel để lưu";
            return result;
        }

        try
        {
            // A relative root is resolved against the process's current directory, so FilePath in
            // the result is always absolute.
            var root = Path.GetFullPath(_configuration["ExcelExport:RootPath"] ?? Path.Combine("wwwroot", "exports"));
            var baseUrl = (_configuration["ExcelExport:BaseUrl"] ?? "/exports").TrimEnd('/');

            // Only plain segments are kept, so a folder or file name can never climb out of the root.
            var segments = new List<string> { Safe(area, "files") };
            if (!string.IsNullOrWhiteSpace(folderPath))
                segments.AddRange(folderPath.Split('/', '\\', StringSplitOptions.RemoveEmptyEntries).Select(s => Safe(s, null)).Where(s => s != null)!);

            // Two saves with the same name stem in the same second get the same path, and the
            // later write replaces the earlier file.
            var savedFileName = $"{Safe(Path.GetFileNameWithoutExtension(fileName ?? string.Empty), "export")}_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
            // The URL part is always joined with '/', while fullPath uses the operating system's
            // separator.
            var relative = string.Join('/', segments) + "/" + savedFileName;
            var fullPath = Path.Combine(root, Path.Combine(segments.ToArray()), savedFileName);
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

            var bytes = package.GetAsByteArray();
            await File.WriteAllBytesAsync(fullPath, bytes);

            result.Result = Result.Success;
            result.FilePath = fullPath;
            result.SavedFileName = savedFileName;
            // FileSize is the length of the bytes written, not a value read back from disk.
            result.FileSize = bytes.LongLength;
            result.FileUrl = $"{baseUrl}/{relative}";
            result.Message = "Xuất file Excel thành công";
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Không lưu được file Excel {FileName}", fileName);
            result.Result = Result.Error;
            result.Message = "Không lưu được file Excel: " + ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Runs the text through StringHelper.ConvertToUnsign before the pattern is applied, then trims
    /// edge hyphens; an empty result yields the fallback (null for folder segments, "files" for the
    /// area, "export" for the file stem).
    /// </summary>
    private static string? Safe(string? value, string? fallback)
    {
        var cleaned = UnsafeChars.Replace(StringHelper.ConvertToUnsign(value ?? string.Empty), "-").Trim('-');
        return string.IsNullOrEmpty(cleaned) ? fallback : cleaned;
    }
}

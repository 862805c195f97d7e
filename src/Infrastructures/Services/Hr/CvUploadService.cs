/*
 * Stores uploaded CV files under the web root and removes them again. Uploads are first checked
 * for presence, size and extension, then written to a per-candidate folder. The caller gets back a
 * forward-slash relative path and a root-relative URL. Deletion takes that same relative path and
 * resolves it against the web root before removing the file.
 */
using Lada.Framework.DTO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// CVs lie under wwwroot/cv (cv/{candidateId}/ when the candidate exists, cv/new/ otherwise), each
/// under a fresh name so uploads never overwrite one another.
/// </summary>
public class CvUploadService : ICvUploadService
{
    private const string CvFolder = "cv";
    /// <summary>
    /// 10 MiB, i.e. 10,485,760 bytes; a file of exactly that size is still accepted.
    /// </summary>
    private const long MaxFileSize = 10 * 1024 * 1024;
    /// <summary>
    /// Keys match case-insensitively, so ".PDF" is accepted; the mapped value is reported back as
    /// FileType, not read from the request.
    /// </summary>
    private static readonly Dictionary<string, string> AllowedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png"
    };

    private readonly IWebHostEnvironment _environment;

    public CvUploadService(IWebHostEnvironment environment)
    {
        _environment = environment;
    }

    public async Task<CvUploadResult> UploadCvAsync(IFormFile file, int? candidateId = null)
    {
        // Null and zero-length uploads are both rejected with the same message before any disk
        // work.
        if (file == null || file.Length == 0)
            return new CvUploadResult { Result = Result.Invalid, Message = "Chưa chọn tệp CV" };
        if (file.Length > MaxFileSize)
            return new CvUploadResult { Result = Result.Invalid, Message = "Tệp CV vượt quá 10 MB" };

        var extension = Path.GetExtension(file.FileName);
        // The extension comes from the client-supplied file name; a name without one, or with one
        // missing from AllowedTypes, is refused.
        if (string.IsNullOrEmpty(extension) || !AllowedTypes.TryGetValue(extension, out var contentType))
            return new CvUploadResult { Result = Result.Invalid, Message = "Chỉ nhận CV dạng PDF, Word hoặc ảnh (jpg, png)" };

        // Null, zero or negative candidate ids all go to the shared "new" folder.
        var subFolder = candidateId is > 0 ? candidateId.Value.ToString() : "new";
        var relativeDir = Path.Combine(CvFolder, subFolder);
        var absoluteDir = Path.Combine(WebRoot(), relativeDir);
        // CreateDirectory does nothing when the folder already exists, so repeated uploads to one
        // candidate are fine.
        Directory.CreateDirectory(absoluteDir);

        // A 32-hex-character GUID without dashes plus the lowercased extension, e.g. a ".PDF"
        // upload is stored with ".pdf".
        var storedName = $"{Guid.NewGuid():N}{extension.ToLowerInvariant()}";
        // CreateNew throws if the name somehow exists, so an existing file is never overwritten.
        await using (var stream = new FileStream(Path.Combine(absoluteDir, storedName), FileMode.CreateNew))
        {
            await file.CopyToAsync(stream);
        }

        // Normalises Windows separators, e.g. "cv\12\abc.pdf" becomes "cv/12/abc.pdf".
        var relativePath = Path.Combine(relativeDir, storedName).Replace('\\', '/');
        return new CvUploadResult
        {
            Result = Result.Success,
            FileName = Path.GetFileName(file.FileName),
            FilePath = relativePath,
            FileSize = file.Length,
            FileType = contentType,
            FileUrl = GetUrlFromPath(relativePath),
            UploadedTime = DateTimeOffset.Now
        };
    }

    public string GetUrlFromPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return string.Empty;
        // Example: "cv/12/a.pdf" or "\cv\12\a.pdf" both become "/cv/12/a.pdf"; leading slashes are
        // trimmed first so none are doubled.
        return "/" + filePath.Replace('\\', '/').TrimStart('/');
    }

    public Task<bool> DeleteCvAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return Task.FromResult(false);

        var root = Path.GetFullPath(WebRoot());
        // GetFullPath resolves ".." segments, so the prefix check below sees where the path really
        // points.
        var absolute = Path.GetFullPath(Path.Combine(root, filePath.Replace('\\', '/').TrimStart('/')));
        // Only files below the web root's CV folder are ever removed.
        if (!absolute.StartsWith(Path.Combine(root, CvFolder), StringComparison.Ordinal) || !File.Exists(absolute))
            return Task.FromResult(false);

        // Reached only for an existing file inside the CV folder; every other input returns false
        // without touching the disk.
        File.Delete(absolute);
        return Task.FromResult(true);
    }

    /// <summary>
    /// WebRootPath can be null, for example when no wwwroot folder existed at startup, so it falls
    /// back to ContentRoot/wwwroot.
    /// </summary>
    private string WebRoot() =>
        _environment.WebRootPath ?? Path.Combine(_environment.ContentRootPath, "wwwroot");
}

using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// Stores candidates' CV files on the local disk (below the web root) and serves them by URL.
/// </summary>
public interface ICvUploadService
{
    /// <summary>Checks and stores a CV; candidateId, when given, names the candidate's folder.</summary>
    Task<CvUploadResult> UploadCvAsync(IFormFile file, int? candidateId = null);

    /// <summary>The URL a stored CV path is served at; empty for an empty path.</summary>
    string GetUrlFromPath(string filePath);

    /// <summary>Removes a stored CV; false when there was no such file.</summary>
    Task<bool> DeleteCvAsync(string filePath);
}

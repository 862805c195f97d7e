namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Private files of the franchise portal: kept outside the public media root, reached only
/// through the portal's own checks, never by a static URL.
/// </summary>
public interface IFranchisePortalFileStorage
{
    /// <summary>Writes the content under a new name; returns the stored relative path.</summary>
    Task<string> SaveAsync(Stream content, string extension, CancellationToken cancellationToken = default);

    /// <summary>False when the file is already gone.</summary>
    Task<bool> DeleteAsync(string storagePath);
}

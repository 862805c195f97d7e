/*
 * Declares raw file storage. Saving a stream with an extension yields a relative path and a
 * SHA-256 string, and deleting by storage path returns a bool.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public interface IInternalNewsFileStorage
{
    Task<(string relativePath, string sha256)> SaveAsync(
        Stream content,
        string extension,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string storagePath);
}

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Reads back a stored media file by its system path (below the media root).
/// </summary>
public interface IMediaFileReader
{
    /// <summary>
    /// The file's bytes; null when the path is blank or leaves the media root, or the file is
    /// missing, larger than maxBytes or cannot be read.
    /// </summary>
    Task<byte[]?> ReadAsync(string? systemPath, long maxBytes, CancellationToken cancellationToken = default);
}

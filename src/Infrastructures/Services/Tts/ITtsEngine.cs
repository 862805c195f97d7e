/*
 * Declares a text-to-speech engine that reports whether it is configured, exposes a cache key and
 * a file extension, and synthesizes text asynchronously.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Tts
{
    public interface ITtsEngine
    {
        bool IsConfigured { get; }

        string CacheKey { get; }

        string FileExtension { get; }

        Task<TtsSynthesis> SynthesizeAsync(
            string text,
            CancellationToken cancellationToken);
    }
}

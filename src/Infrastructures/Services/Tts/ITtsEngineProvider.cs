/*
 * Declares asynchronous lookup of a text-to-speech engine, which may yield null.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Tts
{
    public interface ITtsEngineProvider
    {
        Task<ITtsEngine?> GetAsync(CancellationToken cancellationToken);
    }
}

/*
 * Declares asynchronous retrieval of text-to-speech status for a user, with a required
 * cancellation token.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts
{
    public interface ITtsStatusService
    {
        Task<TtsStatusResult> GetAsync(
            int userId,
            CancellationToken cancellationToken);
    }
}

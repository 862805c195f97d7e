/*
 * Declares a batch text-to-speech operation for a user, taking a batch model and a cancellation
 * token.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts
{
    public interface ITtsCacheService
    {
        /// <summary>
        /// The cancellation token has no default, so every caller must pass one.
        /// </summary>
        Task<TtsBatchResult> BatchAsync(
            TtsBatchModel model,
            int userId,
            CancellationToken cancellationToken);
    }
}

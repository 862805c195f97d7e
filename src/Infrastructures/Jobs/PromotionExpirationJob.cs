/*
 * Marks promotion programs whose end time has passed as Expired. Execute reads the UTC time once
 * and loads the non-deleted Inactive or Active programs that ended before it. It then sets each
 * one to Expired and passes it to the repository's UpdateAsync, logging each change and a final
 * count.
 */
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs
{
    /// <summary>
    /// Job kiểm tra các chương trình khuyến mãi và chuyển sang Expired
    /// khi đã qua EndAt.
    /// </summary>
    public class PromotionExpirationJob
    {
        private readonly IRepository<PromotionProgram> _programRepo;
        private readonly ILogger<PromotionExpirationJob> _logger;

        public PromotionExpirationJob(
            IRepository<PromotionProgram> programRepo,
            ILogger<PromotionExpirationJob> logger)
        {
            _programRepo = programRepo;
            _logger = logger;
        }

        public async Task Execute()
        {
            // One timestamp serves both the log and the filter. EndAt is compared against UTC
            // time, so it must be stored in UTC for the cutoff to hold.
            var now = DateTime.UtcNow;
            _logger.LogInformation("[PromotionExpirationJob] Bắt đầu kiểm tra hết hạn lúc {Time}", now);

            // The check is strictly less-than, so a program ending exactly now waits for the next
            // run. Programs already Expired are not selected, so reruns skip them.
            var expiring = await _programRepo.Query()
                .Where(p => (p.Status == Lada.Framework.Data.Enums.PromotionStatus.Inactive
                            || p.Status == Lada.Framework.Data.Enums.PromotionStatus.Active)
                           && p.EndAt < now
                           && !p.IsDeleted)
                .ToListAsync();

            foreach (var program in expiring)
            {
                program.Status = Lada.Framework.Data.Enums.PromotionStatus.Expired;
                await _programRepo.UpdateAsync(program);
                _logger.LogInformation(
                    "[PromotionExpirationJob] Chương trình {ProgramId} '{ProgramName}' đã hết hạn",
                    program.Id, program.Name);
            }

            // When nothing matched, this logs a count of zero.
            _logger.LogInformation(
                "[PromotionExpirationJob] Hoàn tất. {Count} chương trình đã chuyển Expired",
                expiring.Count);
        }
    }
}

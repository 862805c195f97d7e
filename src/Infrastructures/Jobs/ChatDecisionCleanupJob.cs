/*
 * Removes chat assignment decision records whose DecidedAt is more than 180 days old, as one
 * set-based delete through the repository query. Nothing is logged when no row qualifies. Any
 * exception is logged and rethrown so the caller still sees the failure.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job dọn nhật ký quyết định phân phối chat: xóa các bản ghi <see cref="ChatAssignmentDecision"/> cũ hơn 180 ngày.
/// </summary>
public class ChatDecisionCleanupJob
{
    private const int RetentionDays = 180;
    private readonly IRepository<ChatAssignmentDecision> _decisionRepository;
    private readonly ILogger<ChatDecisionCleanupJob> _logger;

    public ChatDecisionCleanupJob(
        IRepository<ChatAssignmentDecision> decisionRepository,
        ILogger<ChatDecisionCleanupJob> logger)
    {
        _decisionRepository = decisionRepository;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            // The cutoff keeps the time of day and the server's local offset. A run at 09:00
            // removes records decided before 09:00 on the date 180 days earlier.
            var moc = DateTimeOffset.Now.AddDays(-RetentionDays);
            var soDong = await _decisionRepository.QueryAll()
                .Where(d => d.DecidedAt < moc)
                .ExecuteDeleteAsync();

            if (soDong > 0)
            {
                _logger.LogInformation(
                    "ChatDecisionCleanupJob: đã dọn {SoDong} dòng nhật ký quyết định cũ hơn {SoNgay} ngày",
                    soDong, RetentionDays);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatDecisionCleanupJob: lỗi khi dọn nhật ký quyết định phân phối");
            throw;
        }
    }
}

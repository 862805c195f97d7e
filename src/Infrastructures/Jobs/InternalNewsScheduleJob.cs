using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job đăng lịch bài viết nội bộ (Tin tức/Thông báo) + lưu trữ bài hết hạn.
///
/// Mỗi lần job quét: tìm bài hẹn giờ đã tới hạn → đăng qua
/// <see cref="IInternalNewsAdminService.PublishScheduledAsync"/>. Cuối lượt,
/// quét tiếp các bài quá hạn hiển thị để đánh dấu lưu trữ. Mỗi bài chạy trong
/// một scope riêng nên bài lỗi không chặn bài khác.
/// </summary>
public class InternalNewsScheduleJob
{
    private readonly IInternalNewsAdminService _service;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InternalNewsScheduleJob> _logger;

    public InternalNewsScheduleJob(
        IInternalNewsAdminService service,
        IServiceScopeFactory scopeFactory,
        ILogger<InternalNewsScheduleJob> logger)
    {
        _service = service;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 240)]
    public async Task Execute()
    {
        // One timestamp is taken for the whole run, so publishing and archiving judge due and
        // expired posts against the same instant.
        var now = DateTimeOffset.Now;
        var published = 0;

        // The due ids come from the job-level service, but each post is published through a
        // service resolved from its own scope.
        foreach (var postId in await _service.ListDuePostIdsAsync(now))
        {
            try
            {
                // Scope riêng mỗi bài: bài lỗi không để lại DbContext bẩn
                // cho các bài sau.
                using var scope = _scopeFactory.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IInternalNewsAdminService>();
                if (await service.PublishScheduledAsync(postId, now))
                {
                    published++;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so the loop goes on; the post stays due
                // and is picked up again on the next run.
                _logger.LogError(ex, "[InternalNewsScheduleJob] Đăng bài hẹn giờ {PostId} lỗi — lượt sau thử lại", postId);
            }
        }

        // Bài quá hạn hiển thị → đánh dấu lưu trữ
        var archived = await _service.ArchiveExpiredAsync(now);
        // Skipped when nothing happened, to keep frequent runs from flooding the log.
        if (published > 0 || archived > 0)
        {
            _logger.LogInformation(
                "[InternalNewsScheduleJob] Đăng theo lịch {Published} bài, lưu trữ hết hạn {Archived} bài",
                published, archived);
        }
    }
}

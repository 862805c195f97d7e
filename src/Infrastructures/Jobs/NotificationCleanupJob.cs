/*
 * Deletes old notification data directly in the database with three bulk delete statements: old
 * user links, then old notifications left without links, then inactive device tokens. Each deleted
 * count is logged. Links go first because a notification is deleted only once none remain, so an
 * old notification and its old links are removed in the same run.
 */
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job dọn dẹp dữ liệu cũ:
/// - Xóa Notification & UserNotification > 90 ngày
/// - Xóa DeviceToken không hoạt động > 30 ngày
/// </summary>
public class NotificationCleanupJob
{
    private readonly LadaDbContext _context;
    private readonly ILogger<NotificationCleanupJob> _logger;

    /// <summary>
    /// Applies only to notifications and their user links; device tokens use a separate 30-day
    /// window.
    /// </summary>
    private const int RetentionDays = 90;

    public NotificationCleanupJob(LadaDbContext context, ILogger<NotificationCleanupJob> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task Execute()
    {
        var cutoffDate = DateTimeOffset.UtcNow.AddDays(-RetentionDays);

        _logger.LogInformation("NotificationCleanupJob: Bắt đầu dọn dẹp thông báo trước {CutoffDate}", cutoffDate);

        // Each delete is its own statement, so if a later one throws, earlier deletions stay
        // applied.
        try
        {
            // Xóa UserNotification cũ
            var deletedUserNotificationCount = await _context.UserNotifications
                .Where(un => un.CreatedTime < cutoffDate)
                .ExecuteDeleteAsync();

            _logger.LogInformation(
                "NotificationCleanupJob: Đã xóa {Count} UserNotification records",
                deletedUserNotificationCount);

            // Xóa Notification không còn liên kết
            var deletedNotificationCount = await _context.Notifications
                .Where(n => n.CreatedTime < cutoffDate && !n.UserNotifications.Any())
                .ExecuteDeleteAsync();

            _logger.LogInformation(
                "NotificationCleanupJob: Đã xóa {Count} Notification records",
                deletedNotificationCount);

            // Xóa DeviceToken không hoạt động
            var inactiveDate = DateTimeOffset.UtcNow.AddDays(-30);
            // A token is removed only when it is inactive and was also last active over 30 days
            // ago; active tokens stay whatever their age.
            var deletedTokenCount = await _context.DeviceTokens
                .Where(d => !d.IsActive && d.LastActiveAt < inactiveDate)
                .ExecuteDeleteAsync();

            _logger.LogInformation(
                "NotificationCleanupJob: Đã xóa {Count} DeviceToken không hoạt động",
                deletedTokenCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NotificationCleanupJob: Lỗi khi dọn dẹp thông báo");
            // Rethrowing after logging lets the caller of the job see the run fail instead of it
            // ending quietly.
            throw;
        }
    }
}

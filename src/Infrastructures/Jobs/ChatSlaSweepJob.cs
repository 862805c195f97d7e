using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job quét SLA phản hồi chat: chấm trạng thái hội thoại theo deadline, nhắc bằng chuông và tin nội bộ,
/// thu hồi hội thoại bị bỏ rơi rồi chia lại cho người khác nếu còn hợp lệ.
/// </summary>
public class ChatSlaSweepJob
{
    private readonly IChatSlaSweepService _sweepService;
    private readonly ILogger<ChatSlaSweepJob> _logger;

    public ChatSlaSweepJob(IChatSlaSweepService sweepService, ILogger<ChatSlaSweepJob> logger)
    {
        _sweepService = sweepService;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            // The sweep still runs when SLA is disabled, because expired states are cleaned up
            // even then.
            var result = await _sweepService.SweepAsync(DateTimeOffset.Now);

            // When SLA is off there are no reminders or reclaims to report, so the method exits
            // early.
            if (!result.Enabled)
            {
                _logger.LogDebug("ChatSlaSweepJob: Chat.Sla.Enabled đang tắt — chỉ dọn trạng thái hết hạn");
                return;
            }

            // If nothing was reminded or reclaimed, the run is logged only at debug level,
            // including the count skipped because the holder is off shift.
            if (result.RemindedCount == 0 && result.ReclaimedCount == 0)
            {
                _logger.LogDebug(
                    "ChatSlaSweepJob: chấm {Cham} hội thoại, không có gì quá hạn ({OffShift} hội thoại bỏ qua vì người giữ ngoài giờ làm)",
                    result.ExaminedCount, result.SkippedOffShiftCount);
                return;
            }

            _logger.LogInformation(
                "ChatSlaSweepJob: chấm {Cham} hội thoại, nhắc {Nhac}, thu hồi {ThuHoi} (chia lại được {ChiaLai}), bỏ qua {OffShift} vì người giữ ngoài giờ làm",
                result.ExaminedCount, result.RemindedCount, result.ReclaimedCount,
                result.RedistributedCount, result.SkippedOffShiftCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatSlaSweepJob: lỗi khi quét hạn phản hồi chat");
            throw;
        }
    }
}

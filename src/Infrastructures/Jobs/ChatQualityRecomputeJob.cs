/*
 * Triggers the chat quality score recompute for the current moment and turns its result into log
 * lines at three levels. A result with no staff ends the run with an information line. Excluded
 * criteria raise a warning before the normal summary, which gives rows written, provisional staff
 * and the scoring window. Errors are logged and rethrown.
 */
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job tính lại điểm chất lượng chat hàng ngày qua Hangfire.
/// </summary>
public class ChatQualityRecomputeJob
{
    private readonly IChatQualityRecomputeService _recomputeService;
    private readonly ILogger<ChatQualityRecomputeJob> _logger;

    public ChatQualityRecomputeJob(
        IChatQualityRecomputeService recomputeService,
        ILogger<ChatQualityRecomputeJob> logger)
    {
        _recomputeService = recomputeService;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            // The run time is passed in, and the service reports the window it scored back through
            // WindowFrom and WindowTo.
            var result = await _recomputeService.RecomputeAsync(DateTimeOffset.Now);

            // Zero staff can mean either no sale covering a channel or no criteria enabled. The
            // active criteria count is logged so the two cases can be told apart.
            if (result.StaffCount == 0)
            {
                _logger.LogInformation(
                    "ChatQualityRecomputeJob: không có sale nào đang phụ trách kênh, hoặc không có tiêu chí nào đang bật ({SoTieuChi} tiêu chí)",
                    result.ActiveCriteriaCount);
                return;
            }

            // Cảnh báo riêng nếu có tiêu chí bị loại do dữ liệu lỗi — đây là thông tin quản trị cần biết
            if (result.FailedCriteria.Count > 0)
            {
                _logger.LogWarning(
                    "ChatQualityRecomputeJob: {SoHong} tiêu chí BỊ LOẠI khỏi lượt này vì nguồn dữ liệu lỗi ({DanhSach}) — điểm của cả {SoNguoi} sale đang thiếu phần đó",
                    result.FailedCriteria.Count,
                    string.Join(", ", result.FailedCriteria),
                    result.StaffCount);
            }

            // This line is also reached after the warning, so a run with excluded criteria still
            // logs its full summary.
            _logger.LogInformation(
                "ChatQualityRecomputeJob: chấm {SoNguoi} sale, ghi {SoDong} dòng điểm, {SoTamTinh} người tạm " +
                "tính (cửa sổ {Tu:dd/MM/yyyy} → {Den:dd/MM/yyyy})",
                result.StaffCount, result.ScoreRowCount, result.ProvisionalCount,
                result.WindowFrom, result.WindowTo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatQualityRecomputeJob: lỗi khi tính lại điểm chất lượng chat");
            throw;
        }
    }
}

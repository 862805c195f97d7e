using System.Threading;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Service đọc lịch sử bot ghé (tổng / Googlebot / Bingbot).
/// </summary>
public interface IBotVisitService
{
    /// <summary>
    /// Lấy tổng hợp lịch sử ghé.
    /// days: số ngày tính từ hôm nay; bot: "Google" / "Bing" / null == tổng hợp.
    /// </summary>
    Task<BotVisitSummaryModel> GetSummaryAsync(int days, string? bot = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lấy top trang bot ghé.
    /// bot: "Google" / "Bing" / null == tổng hợp.
    /// </summary>
    Task<List<BotVisitPathItem>> GetTopPathsAsync(int days, string? bot, int take, bool chiLoi = false, CancellationToken cancellationToken = default);
}

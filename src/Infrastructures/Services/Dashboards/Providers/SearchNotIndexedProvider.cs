using Soldevel.BackEnd.Infrastructures.Services.Dashboards;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Data provider widget — domain SEARCH, alert thiếu index. Đọc bảng
/// SearchIndexStatus, lọc các trang có Verdict khác PASS (chưa xoá, URL chưa xoá).
/// Tham số context.Settings:
/// <list type="bullet">
///   <item><c>TopN</c> (int, mặc định 5, giới hạn 3..20): số hàng top.</item>
/// </list>
/// </summary>
public class SearchNotIndexedProvider : IWidgetDataProvider
{
    /// <summary>
    /// Code returns this value, so each provider is matched to its widget by this string.
    /// </summary>
    public const string WidgetCode = "search.not-indexed";

    /// <summary>Đường Search Console (vận hành) — footer "Xem chi tiết" trỏ về đây.</summary>
    public const string SearchConsoleUrl = "/dong-bo-tim-kiem";

    /// <summary>Verdict tốt; khác giá trị này = trang chưa index.</summary>
    public const string VerdictPass = "PASS";

    /// <summary>PageFetchState lỗi server — nguyên nhân kỹ thuật cần ưu tiên xử lý trước.</summary>
    public const string ServerErrorFetchState = "SERVER_ERROR";

    /// <summary>Loại engine được theo dõi.</summary>
    public const SearchEngine TrackedEngine = SearchEngine.SEARCH;

    /// <summary>
    /// These bounds and this default are the same as the TopN rules in the class summary.
    /// </summary>
    private const int MinTopN = 3, MaxTopN = 20, DefaultTopN = 5;
    private readonly LadaDbContext _dbContext;

    /// <param name="dbContext">Đọc bảng SearchIndexStatus.</param>
    public SearchNotIndexedProvider(LadaDbContext dbContext) => _dbContext = dbContext;

    /// <inheritdoc />
    public string Code => WidgetCode;

    /// <inheritdoc />
    public async Task<object> GetDataAsync(WidgetDataContext context)
    {
        // A missing or out-of-range TopN is pulled into 3..20, so a setting of 0 returns 3 rows
        // and a setting of 100 returns 20.
        var topN = Math.Clamp(context.Settings.GetInt("TopN", DefaultTopN), MinTopN, MaxTopN);

        // Lọc các trang có Verdict khác PASS, bỏ bản ghi đã xoá và bản ghi thuộc URL đã xoá.
        var baseQuery = _dbContext.SearchIndexStatuses
            .Where(x => !x.IsDeleted 
                        && (int)x.Engine == (int)TrackedEngine
                        && x.Verdict != VerdictPass
                        && !x.SearchUrl.IsDeleted);

        // The total is counted on the filtered query before Take, so TongSo reports every
        // unindexed page even when only topN rows are listed.
        var total = await baseQuery.CountAsync();

        // Ưu tiên theo thứ tự ban đầu: trước hết các trang SERVER_ERROR (lỗi kỹ thuật
        // cần xem xét ngay), sau đó sắp theo Path.
        var rows = await baseQuery
            .OrderByDescending(x => x.PageFetchState == ServerErrorFetchState ? 1 : 0)
            .ThenBy(x => x.SearchUrl.Path)
            .Take(topN)
            .Select(x => new
            {
                Url = x.SearchUrl.Url,
                Path = x.SearchUrl.Path,
                LyDo = x.CoverageState,
                Verdict = x.Verdict,
                PageFetchState = x.PageFetchState,
                CheckedAt = x.CheckedAt
            })
            .ToListAsync();

        // Cot lists only Url and LyDo as visible columns. Path, Verdict, PageFetchState and
        // CheckedAt still go out in each row of Ds.
        return new
        {
            Cot = new object[]
            {
                new { Truong = "Url", Nhan = "Trang" },
                new { Truong = "LyDo", Nhan = "Vì sao chưa index" },
            },
            Ds = rows,
            TongSo = total,
            FooterUrl = SearchConsoleUrl,
        };
    }
}

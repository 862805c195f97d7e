/*
 * Reads daily bot-visit rows, skipping deleted ones and optionally keeping one bot, and turns them
 * into a summary or a ranked table of paths. Both public methods anchor their window on the latest
 * date that still has rows, not on today, and count back a clamped number of days. The summary
 * also reports a data state and a Vietnamese explanation, based on the settings flag and on which
 * rows exist. The path table adds each path's most recent status code and marks whether the path
 * is in the SearchUrl inventory and in the sitemap. LocTheoBot, LayNgayBienAsync and KepSoNgay are
 * shared by both methods.
 */
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <inheritdoc />
/// <summary>
/// Đọc số lượt bot đã ghé website, từ kho <c>BotVisit</c> riêng về bot.
/// </summary>
public class BotVisitService(LadaDbContext context, ISearchSettingsReader settingsReader) : IBotVisitService
{
#region NewCode
    /// <summary>
    /// Số hàng tối đa trả về một lần — cũng là giới hạn <c>take</c> truyền vào.
    /// Chặn ở đây để không một phép gọi nào lấy cả bảng.
    /// </summary>
    public const int MaxTake = 200;

    /// <summary>
    /// Số ngày lùi tối đa.
    /// </summary>
    public const int MaxDays = 400;

    private readonly LadaDbContext _context = context;
    private readonly ISearchSettingsReader _settingsReader = settingsReader;

    /// <summary>
    /// Nhãn của dòng gộp các đường dẫn còn lại trong kho.
    /// </summary>
    public const string PathGopTran = "(khác)";

    /// <summary>
    /// Lấy số tổng hợp trong khoảng <paramref name="days"/> ngày gần nhất,
    /// tính tới ngày gần nhất kho còn dữ liệu — và luôn nói RÕ kho đang
    /// ở trạng thái nào.
    /// </summary>
    public async Task<BotVisitSummaryModel> GetSummaryAsync(int days,
        string? bot = null,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range values are clamped rather than rejected: 0 or -3 becomes 28, 1000 becomes
        // MaxDays (400), and 7 stays 7.
        int soNgay = KepSoNgay(days);
        // Today is used only to work out how many days the newest data lags behind.
        DateOnly homNay = DateOnly.FromDateTime(DateTimeHelper.CurrentTime().Date);

        SearchSettings settings = await _settingsReader.ReadAsync();

        IQueryable<BotVisitDaily> loc = LocTheoBot(bot);

        // These are two separate queries on the same filter, and both return null when the filter
        // matches no rows.
        DateOnly? moiNhat = await LayNgayBienAsync(loc, moiNhat: true, cancellationToken);
        DateOnly? soSomNhat = await LayNgayBienAsync(loc, moiNhat: false, cancellationToken);

        var model = new BotVisitSummaryModel
        {
            Days = soNgay,
            NgayCoSoSomNhat = soSomNhat,
            NgayCoSoMoiNhat = moiNhat,
            DangBat = settings.BotVisitEnabled,
            SoNgayGiuDuLieu = settings.BotVisitRetentionDays
        };

        if (moiNhat == null)
        {
            // The wider check runs only when a bot name was given, thanks to the short-circuit. It
            // looks at every non-deleted row of any bot, to tell "this bot never came" apart from
            // "nothing recorded at all".
            bool khacCoDuLieu = !string.IsNullOrWhiteSpace(bot)
                && await _context.Set<BotVisitDaily>().AnyAsync(x => !x.IsDeleted, cancellationToken);

            // A disabled flag outranks the other states, even when other bots have rows.
            model.TrangThai = !settings.BotVisitEnabled
                ? BotVisitDataState.TatCung
                : khacCoDuLieu
                    ? BotVisitDataState.TrongTheoBot
                    : BotVisitDataState.ChuaCoDuLieu;

            if (!settings.BotVisitEnabled)
            {
                model.GiaiThich = "Khoá Search.BotVisit.Enabled đang tắt nên website không đếm lượt bot nào. Bật khoá này rồi chờ tối đa 5 phút.";
            }
            else if (khacCoDuLieu)
            {
                model.GiaiThich = $"Việc đếm đang chạy và bảng có dữ liệu của bot khác, nhưng \"{bot!.Trim()}\" chưa ghé "
                    + $"lần nào trong {settings.BotVisitRetentionDays} ngày còn giữ.";
            }
            else
            {
                model.GiaiThich = "Chưa có lượt bot nào được ghi. Hai nguyên nhân có thể: website chưa deploy bản có phần đếm lượt bot, "
                    + "hoặc đã deploy nhưng chưa bot nào ghé (lần ghi đầu tiên diễn ra trong vòng 5 phút sau lượt bot đầu tiên).";
            }

            return model;
        }

        DateOnly denNgay = moiNhat.Value;
        // The window is inclusive at both ends. With soNgay 7 and latest day D, it runs from D-6
        // to D, which is seven days.
        DateOnly tuNgay = denNgay.AddDays(-(soNgay - 1));
        model.TuNgay = tuNgay;
        model.DenNgay = denNgay;
        // This is 0 when the newest row is dated today, and 3 when the last recorded day was three
        // days ago.
        model.SoNgayTre = homNay.DayNumber - denNgay.DayNumber;

        // This query is only composed here. Each later aggregate runs it again as its own database
        // query.
        IQueryable<BotVisitDaily> trongKhoang = loc.Where(x => x.Date >= tuNgay && x.Date <= denNgay);

        // Each bot's SoDuongDan counts the distinct paths that bot hit inside the window.
        List<BotVisitBotItem> theoBot = await trongKhoang
            .GroupBy(x => x.Bot)
            .Select(g => new BotVisitBotItem
            {
                Bot = g.Key,
                Hits = g.Sum(x => x.Hits),
                HitsOk = g.Sum(x => x.HitsOk),
                HitsError = g.Sum(x => x.HitsError),
                SoDuongDan = g.Select(x => x.Path).Distinct().Count(),
                LanCuoi = g.Max(x => x.LastSeenAt)
            })
            .ToListAsync(cancellationToken);

        // If no bot has rows in the window, the state comes from the flag alone and the method
        // returns before the day series and totals are filled.
        if (theoBot.Count == 0)
        {
            model.TrangThai = settings.BotVisitEnabled
                ? BotVisitDataState.TrongTheoBot
                : BotVisitDataState.TatCung;
            model.GiaiThich = settings.BotVisitEnabled
                ? $"Có dữ liệu lượt bot, nhưng không ngày nào trong khoảng {tuNgay:dd/MM/yyyy} – {denNgay:dd/MM/yyyy} có lượt nào. "
                + $"Dữ liệu chỉ được giữ {settings.BotVisitRetentionDays} ngày."
                : "Khoá Search.BotVisit.Enabled đang tắt — số cũ vẫn còn nhưng không có gì mới được ghi thêm.";
            return model;
        }

        // With data present, an enabled flag gives CoSo with an empty explanation. A disabled flag
        // still returns the numbers, but marks them as older than the switch-off.
        model.TrangThai = settings.BotVisitEnabled ? BotVisitDataState.CoSo : BotVisitDataState.TatCung;
        model.GiaiThich = settings.BotVisitEnabled ? string.Empty : "Khoá Search.BotVisit.Enabled đang tắt — số dưới đây là của những ngày trước khi tắt.";

        // Only days that have rows appear, in ascending date order. Gaps are not filled with
        // zeros, so SoNgayCoSo below can be smaller than Days.
        model.TheoNgay = await trongKhoang
            .GroupBy(x => x.Date)
            .Select(g => new BotVisitDayItem
            {
                Date = g.Key,
                Hits = g.Sum(x => x.Hits),
                HitsError = g.Sum(x => x.HitsError)
            })
            .OrderBy(x => x.Date)
            .ToListAsync(cancellationToken);

        // The count is taken across all bots, so a path visited by two bots counts once. It is not
        // the sum of the per-bot SoDuongDan values.
        model.SoDuongDan = await trongKhoang.Select(x => x.Path).Distinct().CountAsync(cancellationToken);
        // This flags whether the catch-all row labelled by PathGopTran falls inside the window.
        model.CoDongGopTran = await trongKhoang.AnyAsync(x => x.Path == PathGopTran, cancellationToken);

        model.SoNgayCoSo = model.TheoNgay.Count;

        // The totals are summed in memory from the per-bot list, so they match the per-bot rows
        // exactly.
        model.Hits = theoBot.Sum(x => x.Hits);
        model.HitsOk = theoBot.Sum(x => x.HitsOk);
        model.HitsError = theoBot.Sum(x => x.HitsError);
        model.SoBot = theoBot.Count;
        // Bots are sorted by Hits descending, and ties are broken by name, ignoring case.
        model.TheoBot = theoBot.OrderByDescending(x => x.Hits).ThenBy(x => x.Bot, StringComparer.OrdinalIgnoreCase).ToList();

        return model;
    }

    /// <summary>
    /// Lấy bảng đường dẫn bot đã ghé trong khoảng <paramref name="days"/> ngày
    /// gần nhất kho còn dữ liệu.
    /// </summary>
    public async Task<List<BotVisitPathItem>> GetTopPathsAsync(int days,
        string? bot,
        int take,
        bool chiLoi = false,
        CancellationToken cancellationToken = default)
    {
        int soNgay = KepSoNgay(days);
        // A take of 0 or less falls back to 20, and anything above MaxTake is cut to 200.
        int sauKhi = take <= 0 ? 20 : Math.Min(take, MaxTake);

        IQueryable<BotVisitDaily> loc = LocTheoBot(bot);

        DateOnly? denNgay = await LayNgayBienAsync(loc, moiNhat: true, cancellationToken);
        if (denNgay == null)
        {
            // With no rows for this filter, there is no window to anchor on.
            return [];
        }
        DateOnly tuNgay = denNgay.Value.AddDays(-(soNgay - 1));

        // Rows are grouped per path across every day and bot in the window. SoBot counts the
        // distinct bots that hit the path.
        var truyVan = loc
            .Where(x => x.Date >= tuNgay && x.Date <= denNgay)
            .GroupBy(x => x.Path)
            .Select(g => new
            {
                Path = g.Key,
                Hits = g.Sum(x => x.Hits),
                HitsOk = g.Sum(x => x.HitsOk),
                HitsError = g.Sum(x => x.HitsError),
                LanCuoi = g.Max(x => x.LastSeenAt),
                SoBot = g.Select(x => x.Bot).Distinct().Count()
            });

        if (chiLoi)
        {
            // This filter applies after grouping, so it keeps paths whose summed errors in the
            // window are above zero.
            truyVan = truyVan.Where(x => x.HitsError > 0);
        }

        // Error mode ranks by HitsError, then Hits. Normal mode ranks by Hits, then HitsError.
        // Take applies after the ordering.
        var phu = await (chiLoi
                ? truyVan.OrderByDescending(x => x.HitsError).ThenByDescending(x => x.Hits)
                : truyVan.OrderByDescending(x => x.Hits).ThenByDescending(x => x.HitsError))
            .Take(sauKhi)
            .ToListAsync(cancellationToken);

        // Mã trả của mỗi đường dẫn lấy từ dòng có LastSeenAt gần nhất.
        List<string> pathTop = phu.Select(x => x.Path).ToList();

        // This second query loads the raw rows of only the selected paths in the same window. The
        // status code can then be picked in memory from each path's row with the latest
        // LastSeenAt.
        var maGanNhat = await loc
            .Where(x => x.Date >= tuNgay && x.Date <= denNgay && pathTop.Contains(x.Path))
            .Select(x => new { x.Path, x.LastSeenAt, x.LastStatusCode })
            .ToListAsync(cancellationToken);

        // Keys compare ordinally, matching the exact path strings that came back from the
        // database.
        Dictionary<string, int> maTheoPath = maGanNhat
            .GroupBy(x => x.Path)
            .ToDictionary(g => g.Key,
                          g => g.OrderByDescending(x => x.LastSeenAt).First().LastStatusCode,
                          StringComparer.Ordinal);

        List<BotVisitPathItem> dong = phu.Select(x => new BotVisitPathItem
        {
            Path = x.Path,
            Hits = x.Hits,
            HitsOk = x.HitsOk,
            HitsError = x.HitsError,
            LastStatusCode = maTheoPath.TryGetValue(x.Path, out int ma) ? ma : 0,
            LanCuoi = x.LanCuoi,
            SoBot = x.SoBot
        }).ToList();

        // The items in the list are updated in place, so the same list is returned.
        await NoiVoiTonKhoAsync(dong, cancellationToken);

        return dong;
    }

    /// <summary>
    /// Đánh dấu mỗi đường dẫn có nằm trong bảng SearchUrl hay không, và có
    /// trong sitemap hay không.
    /// </summary>
    private async Task NoiVoiTonKhoAsync(List<BotVisitPathItem> dong, CancellationToken cancellationToken)
    {
        // An empty list returns before the SearchUrl table is loaded.
        if (dong.Count == 0)
        {
            return;
        }

        // Every non-deleted SearchUrl row is loaded, whatever the size of the path list, and only
        // its path and sitemap flag are kept.
        var kho = await _context.Set<SearchUrl>()
            .Where(x => !x.IsDeleted)
            .Select(x => new { x.Path, x.InSitemap })
            .ToListAsync(cancellationToken);

        // Gộp theo đường dẫn đã chuẩn hoá; chỉ cần một bản có trong sitemap
        // là tính có.
        var tonKho = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var muc in kho)
        {
            // Inventory paths are normalised before becoming keys. This lets several stored
            // spellings fold onto one entry.
            var ten = UrlRedirectHelper.NormalizeLookupPath(muc.Path);
            // The sitemap flags are ORed together: once any folded entry is in the sitemap, the
            // key stays true.
            tonKho[ten] = tonKho.TryGetValue(ten, out var traLoi) ? traLoi || muc.InSitemap : muc.InSitemap;
        }

        foreach (var item in dong)
        {
            // The bot path is looked up exactly as stored, without normalising it.
            if (tonKho.TryGetValue(item.Path, out var inSitemap))
            {
                item.CoTrongTonKho = true;
                item.InSitemap = inSitemap;
            }
            else
            {
                item.CoTrongTonKho = false;
                // Null means "not in the inventory", which is kept distinct from false, meaning
                // "in the inventory but not in the sitemap".
                item.InSitemap = null;
            }
        }
    }

    /// <summary>
    /// Các dòng chưa xoá, lọc theo tên bot nếu có.
    /// </summary>
    private IQueryable<BotVisitDaily> LocTheoBot(string? bot)
    {
        // Every query in this service starts from this base, so deleted rows are never counted.
        IQueryable<BotVisitDaily> loc = _context.Set<BotVisitDaily>().Where(x => !x.IsDeleted);
        // A null, empty or whitespace-only name means all bots. Any other name is trimmed and
        // matched exactly.
        if (!string.IsNullOrWhiteSpace(bot))
        {
            string ten = bot.Trim();
            loc = loc.Where(x => x.Bot == ten);
        }
        return loc;
    }

    /// <summary>
    /// Ngày nhỏ nhất hoặc lớn nhất <b>trong bộ lọc hiện tại</b>.
    /// </summary>
    /// <remarks>
    /// <c>FirstOrDefaultAsync</c> trả <c>null</c> khi bảng trống.
    /// </remarks>
    private static async Task<DateOnly?> LayNgayBienAsync(IQueryable<BotVisitDaily> loc, bool moiNhat, CancellationToken cancellationToken)
    {
        // The cast to a nullable date makes FirstOrDefaultAsync return null for an empty filter,
        // instead of the default DateOnly value.
        DateOnly? ngay = moiNhat
            ? await loc.OrderByDescending(x => x.Date).Select(x => (DateOnly?)x.Date).FirstOrDefaultAsync(cancellationToken)
            : await loc.OrderBy(x => x.Date).Select(x => (DateOnly?)x.Date).FirstOrDefaultAsync(cancellationToken);
        return ngay;
    }

    /// <summary>
    /// Non-positive values fall back to 28 days, and larger values are capped at MaxDays.
    /// </summary>
    private static int KepSoNgay(int days) => days <= 0 ? 28 : Math.Min(days, MaxDays);
#endregion
}

/*
 * Reads stored daily search metrics for one search engine through the EF Core context and turns
 * them into a summary model and ranked row lists, skipping soft-deleted rows throughout. Every
 * date window ends on the newest Site-level date found in storage, not on today, so a late import
 * shifts the window back instead of leaving it empty. GetSummaryAsync totals the window and the
 * equally long window before it, then picks a data state and explanation text. The page and query
 * lists group rows in the database, rank them by clicks then impressions, and build each row
 * through Dung, which derives CTR and average position.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines
{
    public class SearchPerformanceService : ISearchPerformanceService
    {
        /// <summary>
        /// Only copied into the summary model; no calculation in this class reads it.
        /// </summary>
        public const int DoTreChotSoNgay = 3;
        /// <summary>
        /// Upper bound applied by KepTake to every ranked list.
        /// </summary>
        public const int MaxTake = 200;
        /// <summary>
        /// Upper bound applied by KepSoNgay to every window length.
        /// </summary>
        public const int MaxDays = 500;

        private readonly LadaDbContext _context;

        public SearchPerformanceService(LadaDbContext context)
        {
            _context = context;
        }

        public async Task<SearchPerformanceSummaryModel> GetSummaryAsync(SearchEngine engine, int days, CancellationToken cancellationToken = default)
        {
            int soNgay = KepSoNgay(days);
            DateOnly homNay = DateOnly.FromDateTime(DateTimeHelper.CurrentTime().Date);

            // Two separate queries fetch the newest and the oldest Site-level dates. Both are
            // reported, but only the newest one anchors the window.
            DateOnly? ngayBienMuon = await LayNgayBienAsync(engine, moiNhat: true, cancellationToken);
            DateOnly? ngayBienSom = await LayNgayBienAsync(engine, moiNhat: false, cancellationToken);

            var ketQua = new SearchPerformanceSummaryModel
            {
                Days = soNgay,
                NgayCoSoSomNhat = ngayBienSom,
                NgayCoSoMoiNhat = ngayBienMuon,
                DoTreChotSoNgay = DoTreChotSoNgay,
            };

            // No Site-level row exists at all, so the method returns with only Days, the two null
            // boundary dates and DoTreChotSoNgay set. TuNgay, DenNgay and the totals are left
            // unset.
            if (!ngayBienMuon.HasValue)
            {
                ketQua.TrangThai = SearchPerformanceDataState.ChuaKeoVe;
                ketQua.GiaiThich = "Chưa kéo số liệu về lần nào. Bật công tắc Search.Google.Enabled rồi bấm chạy tác vụ \"search-analytics-backfill\" một lần để kéo toàn bộ 16 tháng Google còn giữ.";
                return ketQua;
            }

            DateOnly denNgay = ngayBienMuon.Value;
            // The window is inclusive at both ends. For example, with soNgay 28, tuNgay falls 27
            // days before denNgay, which gives 28 days in all.
            DateOnly tuNgay = denNgay.AddDays(-(soNgay - 1));
            ketQua.TuNgay = tuNgay;
            ketQua.DenNgay = denNgay;

            // Counts days between today and the newest stored date. For example, a lag of 6 gives
            // CoTheCu, while a lag of 5 gives BinhThuong. A negative lag, where a stored date lies
            // after today, also gives BinhThuong.
            int soNgayTre = homNay.DayNumber - denNgay.DayNumber;
            ketQua.SoNgayTre = soNgayTre;
            ketQua.TrangThai = soNgayTre > 5
                ? SearchPerformanceDataState.CoTheCu
                : SearchPerformanceDataState.BinhThuong;

            // Tổng hợp của khoảng hiện tại (chỉ tầng Site).
            var theoNgay = await _context.Set<SearchMetricDaily>()
                .Where(x => !x.IsDeleted
                            && x.Engine == engine
                            && x.Level == SearchMetricLevel.Site
                            && x.Date >= tuNgay
                            && x.Date <= denNgay)
                .Select(x => new { x.Date, x.Clicks, x.Impressions, x.PositionWeighted })
                .OrderBy(x => x.Date)
                .ToListAsync(cancellationToken);

            // Totals are summed in memory from the loaded list. PositionWeightedSum stays a raw
            // weighted sum and is not divided by impressions. SoNgayCoSo counts the Site rows
            // returned.
            ketQua.Clicks = theoNgay.Sum(x => x.Clicks);
            ketQua.Impressions = theoNgay.Sum(x => x.Impressions);
            ketQua.PositionWeightedSum = theoNgay.Sum(x => x.PositionWeighted);
            ketQua.SoNgayCoSo = theoNgay.Count;
            ketQua.TheoNgay = theoNgay
                .Select(x => new SearchPerformanceDayItem
                {
                    Date = x.Date,
                    Clicks = x.Clicks,
                    Impressions = x.Impressions,
                })
                .ToList();

            // Khoảng cùng độ dài liền trước để cho biết số đang lên hay xuống.
            DateOnly truocDen = tuNgay.AddDays(-1);
            // The previous window ends the day before tuNgay and has the same length. For example,
            // with soNgay 7 the current window covers days -6..0 relative to denNgay and the
            // previous one covers -13..-7.
            DateOnly truocTu = truocDen.AddDays(-(soNgay - 1));
            var truoc = await _context.Set<SearchMetricDaily>()
                .Where(x => !x.IsDeleted
                            && x.Engine == engine
                            && x.Level == SearchMetricLevel.Site
                            && x.Date >= truocTu
                            && x.Date <= truocDen)
                .Select(x => new { x.Clicks, x.Impressions })
                .ToListAsync(cancellationToken);

            ketQua.SoNgayCoSoKyTruoc = truoc.Count;
            // When the previous window has no rows, ClicksKyTruoc and ImpressionsKyTruoc keep
            // whatever the model initialises them to.
            if (truoc.Count > 0)
            {
                ketQua.ClicksKyTruoc = truoc.Sum(x => x.Clicks);
                ketQua.ImpressionsKyTruoc = truoc.Sum(x => x.Impressions);
            }

            // This check runs last, so an empty window replaces the state set above, even CoTheCu.
            // Zero impressions keep the earlier state and only add an explanation.
            if (ketQua.SoNgayCoSo == 0)
            {
                ketQua.TrangThai = SearchPerformanceDataState.KhoangNayChuaCoSo;
                ketQua.GiaiThich = $"Đã kéo số liệu (mới nhất {denNgay:dd/MM/yyyy}) nhưng khoảng {soNgay} ngày này " +
                                   "không có ngày nào có số.";
            }
            else if (ketQua.Impressions == 0)
            {
                // Đã kéo và đã đo, chỉ là không ai thấy.
                ketQua.GiaiThich = $"Đã đo đủ {ketQua.SoNgayCoSo} ngày và website thật sự không có lượt hiển thị nào " +
                                   "trong khoảng này.";
            }

            return ketQua;
        }

        /// <summary>
        /// This is a thin wrapper: Page-level rows are grouped by normalized URL and enriched with
        /// sitemap flags.
        /// </summary>
        public Task<List<SearchPerformanceRowItem>> GetTopPagesAsync(SearchEngine engine, int days, int take, CancellationToken cancellationToken = default)
        {
            return GopTheoChieuAsync(engine, SearchMetricLevel.Page, days, take, theoTrang: true, cancellationToken);
        }

        /// <summary>
        /// This is a thin wrapper: Query-level rows are grouped by query text, with no sitemap
        /// lookup.
        /// </summary>
        public Task<List<SearchPerformanceRowItem>> GetTopQueriesAsync(SearchEngine engine, int days, int take, CancellationToken cancellationToken = default)
        {
            return GopTheoChieuAsync(engine, SearchMetricLevel.Query, days, take, theoTrang: false, cancellationToken);
        }

        public async Task<List<SearchPerformanceRowItem>> GetQueriesForPageAsync(SearchEngine engine, string url, int days, int take, CancellationToken cancellationToken = default)
        {
            // The URL goes through the same normalizer used for the sitemap match, so it can equal
            // the stored UrlNormalized values. A null or empty result returns an empty list before
            // any database call.
            string? chuan = SearchMetricUrl.ChuanHoa(url);
            if (string.IsNullOrEmpty(chuan))
            {
                return new List<SearchPerformanceRowItem>();
            }

            var (tuNgay, denNgay) = await TinhKhoangAsync(engine, days, cancellationToken);
            if (!tuNgay.HasValue || !denNgay.HasValue)
            {
                return new List<SearchPerformanceRowItem>();
            }

            // Only PageQuery rows for that one normalized URL are read. Sums, ordering and Take
            // all run in the database, and Take is applied after the ordering, so the top rows are
            // the ones kept.
            var nhom = await _context.Set<SearchMetricDaily>()
                .Where(x => !x.IsDeleted
                            && x.Engine == engine
                            && x.Level == SearchMetricLevel.PageQuery
                            && x.UrlNormalized == chuan
                            && x.Date >= tuNgay && x.Date <= denNgay
                            && x.Query != null)
                .GroupBy(x => x.Query!)
                .Select(g => new
                {
                    Khoa = g.Key,
                    Clicks = g.Sum(x => x.Clicks),
                    Impressions = g.Sum(x => x.Impressions),
                    PositionWeighted = g.Sum(x => x.PositionWeighted),
                })
                .OrderByDescending(x => x.Clicks)
                .ThenByDescending(x => x.Impressions)
                .Take(KepTake(take))
                .ToListAsync(cancellationToken);

            // Each row carries the query as both Key and Query, with Url null and no sitemap
            // fields.
            return nhom.Select(x => Dung(x.Khoa, null, x.Khoa, x.Clicks, x.Impressions, x.PositionWeighted)).ToList();
        }

        /// <summary>
        /// The two branches differ only in the grouping key: theoTrang picks UrlNormalized,
        /// otherwise Query is used. The level is passed in separately, so callers must pair them
        /// consistently. Rows whose chosen key is null are excluded.
        /// </summary>
        private async Task<List<SearchPerformanceRowItem>> GopTheoChieuAsync(SearchEngine engine, SearchMetricLevel level, int days, int take, bool theoTrang, CancellationToken cancellationToken)
        {
            var (tuNgay, denNgay) = await TinhKhoangAsync(engine, days, cancellationToken);
            if (!tuNgay.HasValue || !denNgay.HasValue)
            {
                return new List<SearchPerformanceRowItem>();
            }

            var nhom = theoTrang
                ? await _context.Set<SearchMetricDaily>()
                    .Where(x => !x.IsDeleted && x.Engine == engine && x.Level == level
                                && x.Date >= tuNgay && x.Date <= denNgay
                                && x.UrlNormalized != null)
                    .GroupBy(x => x.UrlNormalized!)
                    .Select(g => new
                    {
                        Khoa = g.Key,
                        Clicks = g.Sum(x => x.Clicks),
                        Impressions = g.Sum(x => x.Impressions),
                        PositionWeighted = g.Sum(x => x.PositionWeighted),
                    })
                    .OrderByDescending(x => x.Clicks)
                    .ThenByDescending(x => x.Impressions)
                    .Take(KepTake(take))
                    .ToListAsync(cancellationToken)
                : await _context.Set<SearchMetricDaily>()
                    .Where(x => !x.IsDeleted && x.Engine == engine && x.Level == level
                                && x.Date >= tuNgay && x.Date <= denNgay
                                && x.Query != null)
                    .GroupBy(x => x.Query!)
                    .Select(g => new
                    {
                        Khoa = g.Key,
                        Clicks = g.Sum(x => x.Clicks),
                        Impressions = g.Sum(x => x.Impressions),
                        PositionWeighted = g.Sum(x => x.PositionWeighted),
                    })
                    .OrderByDescending(x => x.Clicks)
                    .ThenByDescending(x => x.Impressions)
                    .Take(KepTake(take))
                    .ToListAsync(cancellationToken);

            // Returning early here also skips loading the SearchUrl table.
            if (nhom.Count == 0)
            {
                return new List<SearchPerformanceRowItem>();
            }

            // Tra Sitemap một lượt thay vì xoay từng dòng: N+1 ở đây sẽ thành N+1 truy vấn DB.
            var mapTonKho = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            if (theoTrang)
            {
                // Case-insensitive, matching the comparer of mapTonKho, so URLs differing only in
                // letter case find each other.
                var cacKhoa = new HashSet<string>(nhom.Select(x => x.Khoa), StringComparer.OrdinalIgnoreCase);

                // Tra cứu trên toàn bộ danh sách còn hiệu lực: URL vẫn trong Google thường nằm
                // sau lần xoá thế nên không bị Sitemap giữ, và không tra thì báo sai là "không có trong Sitemap".
                var urls = await _context.Set<SearchUrl>()
                    .Where(x => !x.IsDeleted)
                    .Select(x => new { x.Url, x.InSitemap })
                    .ToListAsync(cancellationToken);

                // All non-deleted SearchUrl rows are loaded once and normalized in memory. When
                // several stored URLs normalize to the same key, the one read last sets the flag.
                foreach (var url in urls)
                {
                    string? chuan = SearchMetricUrl.ChuanHoa(url.Url);
                    if (chuan != null && cacKhoa.Contains(chuan))
                    {
                        mapTonKho[chuan] = url.InSitemap;
                    }
                }
            }

            // For pages, InSitemap is the matched flag or null when no SearchUrl matched, and
            // CoTrongTonKho tells whether a match existed at all. For queries, both fields stay
            // null.
            return nhom.Select(x => theoTrang
                    ? Dung(x.Khoa, x.Khoa, null, x.Clicks, x.Impressions, x.PositionWeighted,
                           mapTonKho.TryGetValue(x.Khoa, out var trong) ? trong : null,
                           mapTonKho.ContainsKey(x.Khoa))
                    : Dung(x.Khoa, null, x.Khoa, x.Clicks, x.Impressions, x.PositionWeighted))
                .ToList();
        }

        /// <summary>
        /// Computes the same window rule as GetSummaryAsync. It returns (null, null) when there is
        /// no Site-level data, and every list method turns that into an empty list.
        /// </summary>
        private async Task<(DateOnly? tuNgay, DateOnly? denNgay)> TinhKhoangAsync(SearchEngine engine, int days, CancellationToken cancellationToken)
        {
            DateOnly? ngayBienMuon = await LayNgayBienAsync(engine, moiNhat: true, cancellationToken);
            if (!ngayBienMuon.HasValue)
            {
                return (null, null);
            }

            int soNgay = KepSoNgay(days);
            return (ngayBienMuon.Value.AddDays(-(soNgay - 1)), ngayBienMuon);
        }

        /// <summary>
        /// Orders Site-level dates in the requested direction and takes one, so the caller gets the
        /// newest or oldest date, or null when no row matches.
        /// </summary>
        private async Task<DateOnly?> LayNgayBienAsync(SearchEngine engine, bool moiNhat, CancellationToken cancellationToken)
        {
            var query = _context.Set<SearchMetricDaily>()
                .Where(x => !x.IsDeleted && x.Engine == engine && x.Level == SearchMetricLevel.Site);

            var sap = moiNhat
                ? query.OrderByDescending(x => x.Date)
                : query.OrderBy(x => x.Date);

            var ket = await sap.Select(x => x.Date).Take(1).ToListAsync(cancellationToken);
            return ket.Count > 0 ? ket[0] : null;
        }

        /// <summary>
        /// Ctr is clicks over impressions and is not rounded. Position is the weighted sum over
        /// impressions, rounded to two places. For example, 5 clicks, 200 impressions and a
        /// weighted sum of 1530 give Ctr 0.025 and Position 7.65. Zero impressions give 0 for both,
        /// which avoids division by zero.
        /// </summary>
        private static SearchPerformanceRowItem Dung(string khoa, string? url, string? query, long clicks, long impressions, decimal positionWeighted, bool? inSitemap = null, bool? coTrongTonKho = null)
        {
            return new SearchPerformanceRowItem
            {
                Key = khoa,
                Url = url,
                Query = query,
                Clicks = clicks,
                Impressions = impressions,
                Ctr = impressions > 0 ? (decimal)clicks / impressions : 0m,
                Position = impressions > 0 ? Math.Round(positionWeighted / impressions, 2) : 0m,
                InSitemap = inSitemap,
                CoTrongTonKho = coTrongTonKho,
            };
        }

        private static int KepSoNgay(int days)
        {
            // A non-positive input falls back to 28, and anything else is clamped to 1..MaxDays.
            // For example, 900 becomes 500 and 0 becomes 28.
            return Math.Clamp(days <= 0 ? 28 : days, 1, MaxDays);
        }

        private static int KepTake(int take)
        {
            // A non-positive input falls back to 20, and anything else is clamped to 1..MaxTake.
            // For example, 500 becomes 200.
            return Math.Clamp(take <= 0 ? 20 : take, 1, MaxTake);
        }
    }
}

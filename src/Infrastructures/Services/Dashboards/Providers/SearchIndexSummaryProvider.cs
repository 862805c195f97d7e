using System.Globalization;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Widget tổng quan đồng bộ tìm kiếm — gói 3 con số quyết định để BTV/Admin mở trang lên biết sức khỏe SEO.
/// Trả về dạng bảng.
///
/// <para>WHY số liệu tại DB chứ không gọi Google: mọi chỉ số Search Console đã được đồng bộ về
/// <c>SearchIndexStatus</c>/<c>SearchIndexStatusHistory</c> rồi, nên một phiên đánh giá lên trang phải là đọc DB
/// cục bộ — gọi Search Console API theo thời gian thực thì chậm và tốn quota.</para>
/// </summary>
public class SearchIndexSummaryProvider(LadaDbContext dbContext) : IWidgetDataProvider
{
	public const string WidgetCode = "search.index-summary";
	public const string SearchConsoleUrl = "/dong-bo-tim-kiem";

	/// <summary>Verdict Google trả về khi URL đã được lập chỉ mục — khớp với điều khoản "đã index" của spec 06.</summary>
	public const string VerdictPass = "PASS";

	/// <summary>Chỉ công cụ tìm kiếm được theo dõi từ sớm nhất (spec 06 cột 1). Bing là pha sau, cố tính không tham gia.</summary>
	public const SearchEngine TrackedEngine = SearchEngine.GoogleSearchConsole;

	/// <summary>Cửa sổ so sánh "tuần trước" — 7 ngày như spec 06 quy định cho phần "So sánh theo thời gian".</summary>
	public const int HistoryWindowDays = 7;

	/// <summary>Hiển thị khi chưa đủ dữ liệu để so sánh.</summary>
	public const string UnknownText = "—";

	public string Code => WidgetCode;

	public async Task<object?> GetDataAsync(WidgetDataContext context)
	{
		// Chỉ đếm bản ghi chưa bị soft-delete (định nghĩa "đang tồn tại" sẵn có của codebase) để số liệu khớp với những
		// gì trang SEO vận hành thực sự thấy — không tính tồn tại đã bị gạch bỏ.
		var liveUrls = dbContext.SearchUrls.Where(x => !x.IsDeleted);
		var liveStatuses = dbContext.SearchIndexStatuses
			.Where(x => !x.IsDeleted && x.Engine == TrackedEngine && !x.SearchUrl.IsDeleted);

		// Mẫu số của "% đã index" (spec 06 §5): TỔNG SỐ URL CỦA HỆ THỐNG, không phải số URL Google đã trả index status —
		// hai con số này khác nhau vì nhiều URL vừa tạo có thể chưa kịp được Google crawl nên chưa có dòng trạng thái nào.
		var totalUrls = await liveUrls.CountAsync();

		// With no live URLs, the widget returns an empty table and skips every status and history
		// query.
		if (totalUrls == 0)
		{
			return new
			{
				Columns = BuildColumns(),
				Rows = Array.Empty<object>(),
				TotalUrls = 0,
				SearchConsoleUrl
			};
		}

		var totalStatuses = await liveStatuses.CountAsync();
		var hasSyncedData = totalStatuses > 0;

		// WHY đếm theo BẢN GHI trạng thái (không phải theo URL đã "đã index"): đúng y cách spec 06 §4 đọc PASS/FAIL,
		// thống nhất với "URL đã index = PASS" ở mục KPI 7.
		int? indexed = hasSyncedData
			? await liveStatuses.CountAsync(x => x.Verdict == VerdictPass)
			: null;
		// Indexed and notIndexed are null only when no status rows exist, so both deltas then show
		// the unknown text.
		int? notIndexed = hasSyncedData
			? await liveStatuses.CountAsync(x => x.Verdict != VerdictPass)
			: null;

		// Dòng "Vừa sửa chưa báo": một URL "thỏa điều kiện" nếu KHÔNG CÓ dòng trạng thái nào, hoặc CHƯA TỪNG được
		// Google crawl, hoặc SỬA SAU lần crawl gần nhất (SitemapLastmod > LastCrawlTime).
		var pendingRecrawlCount = await liveUrls.CountAsync(u =>
			!u.IndexStatuses.Any(s => !s.IsDeleted && s.Engine == TrackedEngine) ||
			u.IndexStatuses.Any(s =>
				!s.IsDeleted && s.Engine == TrackedEngine &&
				u.SitemapLastmod != null &&
				(s.LastCrawlTime == null || u.SitemapLastmod > s.LastCrawlTime)));

		// The deltas compare status-row counts against history rows grouped per URL, so they share
		// one scale only when each URL has at most one tracked status row.
		var (deltaIndexed, deltaNotIndexed) = await ReadWeeklyDeltasAsync(indexed, notIndexed);

		return new
		{
			Columns = BuildColumns(),
			Rows = new object[]
			{
				new { ChiSo = "Đã index", SoTrang = indexed, ThayDoi = deltaIndexed },
				new { ChiSo = "Chưa index", SoTrang = notIndexed, ThayDoi = deltaNotIndexed },
				new { ChiSo = "Vừa sửa chưa báo", SoTrang = pendingRecrawlCount, ThayDoi = UnknownText }
			},
			TotalUrls = totalUrls,
			SearchConsoleUrl
		};
	}

	/// <summary>
	/// The Field names must match the property names of the row objects.
	/// </summary>
	private static object[] BuildColumns() => new object[]
	{
		new { Field = "ChiSo", Header = "Chỉ số" },
		new { Field = "SoTrang", Header = "Số trang", Format = "number" },
		new { Field = "ThayDoi", Header = "7 ngày" }
	};

	/// <summary>So sánh số đã index/chưa index hiện tại với trạng thái tại mốc 7 ngày trước.</summary>
	private async Task<(string Indexed, string NotIndexed)> ReadWeeklyDeltasAsync(int? indexed, int? notIndexed)
	{
		// Without synced data there is no current figure to compare against.
		if (!indexed.HasValue || !notIndexed.HasValue)
		{
			return (UnknownText, UnknownText);
		}

		// The cutoff is an exact moment, current time minus 7 days, not the start of that day.
		var cutoff = DateTimeHelper.CurrentTime().AddDays(-HistoryWindowDays);

		var liveHistories = dbContext.SearchIndexStatusHistories
			.Where(x => !x.IsDeleted && x.Engine == TrackedEngine && !x.SearchUrl.IsDeleted);

		// Chưa có lịch sử nào từ trước mốc 7 ngày thì không có gì để so sánh.
		if (!await liveHistories.AnyAsync(x => x.ChangedAt <= cutoff))
		{
			return (UnknownText, UnknownText);
		}

		var historyRows = await liveHistories
			.Where(x => x.ChangedAt <= cutoff)
			.Select(x => new { x.SearchUrlId, x.Verdict, x.ChangedAt })
			.ToListAsync();

		// Each URL counts once, using its last change at or before the cutoff.
		var pastVerdicts = historyRows
			.GroupBy(x => x.SearchUrlId)
			// WHY chọn phiên bản MỚI NHẤT trước mốc 7 ngày: "trạng thái 7 ngày trước" là một điểm duy nhất trên trục
			// thời gian, không phải mọi phiên bản đã từng tồn tại trong cửa sổ đó.
			.Select(g => g.OrderByDescending(x => x.ChangedAt).First().Verdict)
			.ToList();

		// This comparison ignores case, while the current counts use the query's equality against
		// "PASS", which may be matched differently by the database.
		var pastIndexed = pastVerdicts.Count(v => string.Equals(v, VerdictPass, StringComparison.OrdinalIgnoreCase));

		// Past not-indexed is every URL with a past verdict other than PASS, e.g. 40 URLs with 25
		// PASS gives 15.
		return (FormatDelta(indexed.Value, pastIndexed), FormatDelta(notIndexed.Value, pastVerdicts.Count - pastIndexed));
	}

	private static string FormatDelta(int current, int past)
	{
		var delta = current - past;
		// Positive deltas get an explicit plus sign, negative ones keep their minus, and zero
		// shows as "0".
		return delta > 0
			? "+" + delta.ToString(CultureInfo.InvariantCulture)
			: delta.ToString(CultureInfo.InvariantCulture);
	}
}

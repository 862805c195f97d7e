/*
 * Holds the one list of Hangfire recurring jobs and the code that registers them. Each entry is
 * built by Define, which stores the id, cron, display texts and a Register delegate that calls
 * AddOrUpdate with the job's method expression in a fixed time zone. Pause state is a set under
 * PausedSetKey in Hangfire's job storage. SetPaused writes that set and GetPausedIds reads it.
 * RegisterAutoJobs reads the set, walks All in order and registers, removes or skips each
 * definition, returning one log line per entry. Find resolves an id against the same list by exact
 * match.
 */
using System.Linq.Expressions;
using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Holds no mutable state of its own: the list and time zone are read-only, and pause state lives
/// only in job storage, reached through a fresh connection on each call.
/// </summary>
public static class RecurringJobCatalog
{
    /// <summary>
    /// Resolved once, when the type initializes. If the host cannot find this id,
    /// FindSystemTimeZoneById throws inside the static initializer, and every member of the class
    /// becomes unusable, not just registration. Every cron string in All is read in this zone: "0 2
    /// * * *" fires at 02:00 local time here, whatever zone the server clock uses.
    /// </summary>
    private static readonly TimeZoneInfo VietnamTimeZone = TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");
    /// <summary>
    /// Storage set whose members are the Id strings of paused definitions, compared exactly.
    /// Renaming this key strands any pause state already stored under the old key. Every previously
    /// paused auto job would then be registered again on the next RegisterAutoJobs.
    /// </summary>
    public const string PausedSetKey = "lada:recurring-jobs:paused";

    /// <summary>
    /// List order is the order RegisterAutoJobs walks and logs. Ids must stay distinct: Find
    /// returns the first match, and AddOrUpdate keys jobs by id, so a duplicate would overwrite the
    /// earlier registration. Crons are five-field: "1-59/2" fires at odd minutes, "2-58/2" at 2, 4,
    /// …, 58, so the two chat sweeps never collide and minute 0 runs neither. Day 31 of February
    /// never occurs, so "0 0 31 2 *" fires only when triggered by hand. AnalyticsShipmentFactJob
    /// appears twice, under different ids and load-mode arguments.
    /// </summary>
    public static IReadOnlyList<RecurringJobDefinition> All { get; } =
    [
        Define<NotificationCleanupJob>(
            "notification-cleanup", "Dọn thông báo cũ",
            "Xoá thông báo cũ hơn 90 ngày. Chạy 2:00 sáng hằng ngày.", "0 2 * * *",
            job => job.Execute()),

        // Job DUY NHẤT của mô-đun chấm công: chỉ tự ĐÓNG ca lái xe quên chấm ra.
        Define<AttendanceMaintenanceJob>(
            "attendance-close-stale-shifts", "Đóng ca chấm công treo",
            "Tự đóng ca lái xe quên chấm ra, lấy mốc hoạt động giao/lấy hàng muộn nhất trong cửa sổ ca (trần 20h). Chạy 3:00 sáng hằng ngày và LÀM THAY ĐỔI số công/kíp của kỳ lương đang Draft.", "0 3 * * *",
            job => job.Execute()),

        Define<AdsScheduleReconcileJob>(
            "ads-schedule-reconcile", "Dò lệch lịch quảng cáo",
            "So lịch chiến dịch giữa LADA và nền tảng quảng cáo, chỉ đánh dấu chiến dịch lệch, không tự sửa. Chạy 4:37 sáng hằng ngày.", "37 4 * * *",
            job => job.Execute()),

        Define<AdsMetricsSyncJob>(
            "ads-metrics-sync", "Đồng bộ số liệu quảng cáo",
            "Kéo số liệu theo ngày (chi phí, hiển thị, nhấp, chuyển đổi) của 7 ngày gần nhất TÍNH CẢ HÔM NAY về LADA cho mọi tài khoản đã bật đồng bộ định kỳ. Chạy mỗi 30 phút (phút 8 và 38) để theo dõi hiệu suất ngay trong ngày; số của hôm nay là số dở dang, nền tảng còn cộng thêm tới hết ngày. Lo quota nền tảng thì tạm dừng ở đây.", "8,38 * * * *",
            job => job.Execute()),

        Define<KpiPeriodCloseJob>(
            "kpi-period-close", "Chốt kỳ KPI tháng",
            "Chốt kỳ KPI của tháng vừa qua cho mọi nhân sự có chỉ tiêu. Chạy 5:15 sáng mùng 1 hằng tháng; an toàn khi chưa có chỉ tiêu nào.", "15 5 1 * *",
            job => job.Execute()),

        Define<ChatTokenRefreshJob>(
            "chat-token-refresh", "Làm mới access token kênh chat",
            "Làm mới token của kênh chat nào còn hạn dưới 2 giờ (Zalo OA, Facebook Page). Chạy phút 11 mỗi giờ.", "11 * * * *",
            job => job.Execute()),

        Define<ChatQueueSweepJob>(
            "chat-queue-sweep", "Quét hàng chờ chat",
            "Chia lại hội thoại đang nằm ở hàng chờ vì lúc tin đến không ai đủ điều kiện nhận (ngoài giờ làm, cả đội bận). Máy phân phối chạy ngay trên tin của khách; job này là đường ra cho hàng chờ. Chạy mỗi 2 phút vào các phút lẻ.", "1-59/2 * * * *",
            job => job.Execute()),

        Define<ChatSlaSweepJob>(
            "chat-sla-sweep", "Quét hạn phản hồi chat",
            "Nhắc người đang giữ hội thoại, rồi thu hồi và chia lại khi quá hạn. Công tắc Chat.Sla.Enabled mặc định TẮT — job vẫn chạy để dọn trạng thái hết hạn, phần nhắc/thu hồi im lặng cho tới khi người vận hành bật. Chạy mỗi 2 phút vào các phút chẵn từ 2 tới 58.", "2-58/2 * * * *",
            job => job.Execute()),

        Define<ChatDecisionCleanupJob>(
            "chat-decision-cleanup", "Dọn nhật ký quyết định phân phối",
            "Xoá nhật ký quyết định phân phối chat cũ hơn 180 ngày. Chạy 3:23 sáng hằng ngày.", "23 3 * * *",
            job => job.Execute()),

        Define<ChatMediaArchiveJob>(
            "chat-media-archive", "Lưu tệp đính kèm chat về máy chủ",
            "Tải ảnh, video, tin thoại, tệp khách gửi qua Zalo/Facebook (và tin nhân viên gửi thẳng từ app) về máy chủ LADA rồi thay link nền tảng bằng link LADA — link Zalo chết sau khoảng 14 ngày. Mỗi lượt tối đa 30 tin, tin trong 90 ngày; tệp đã chết thì ghi lý do và thôi thử. Chạy mỗi 5 phút (phút 3, 8, 13…).", "3-58/5 * * * *",
            job => job.Execute()),

        Define<ChatHistorySyncJob>(
            "chat-history-sync", "Kéo lịch sử hội thoại chat mới",
            "Với hội thoại Facebook vừa tạo, hỏi lại nền tảng 20 tin gần nhất rồi chèn tin LADA còn thiếu — chủ yếu là tin Page tự trả lời riêng từ bình luận (\"Ib\"), loại tin webhook không chở tới. Chỉ nhặt hội thoại tạo trong 6 giờ qua, đợi 1 phút cho hội thoại lắng; hội thoại cũ hơn dùng nút đồng bộ trên khung chat. Chạy mỗi phút.", "* * * * *",
            job => job.Execute()),

        Define<ChatQualityRecomputeJob>(
            "chat-quality-recompute", "Tính lại điểm chất lượng chat",
            "Tính lại điểm chất lượng chat của từng sale theo cửa sổ trượt 30 ngày. Chỉ ghi hai bảng điểm; điểm có ảnh hưởng phân phối hay không nằm ở công tắc Chat.Quality.AffectsDistribution. Chạy 3:20 sáng hằng ngày.", "20 3 * * *",
            job => job.Execute()),

        Define<ContentStoreSyncPublishedJob>(
            "content-store-sync-published", "Đồng bộ trạng thái đăng bài AI",
            "Bài kho nội dung đã có Post mà Post đã 'Đã đăng' trong CMS thì chuyển bài sang 'Đã đăng'. Cần job vì người bấm đăng ở màn CMS cũ, và CMS không biết gì về kho nội dung. Chạy mỗi 15 phút; ghi một dòng audit cho mỗi bài đổi trạng thái.", "4,19,34,49 * * * *",
            job => job.Execute()),

        Define<ContentStoreDcrCleanupJob>(
            "content-store-dcr-cleanup", "Dọn client OAuth đăng ký động",
            "Xoá client OAuth do DCR tạo mà quá 30 ngày không còn authorization/token nào, và dọn token/authorization hết hiệu lực quá 14 ngày. Cần job vì /connect/register là đường công khai KHÔNG cần đăng nhập — mỗi lần Claude/ChatGPT kết nối là một client mới. Không đụng client khai tay. Chạy 3:40 sáng hằng ngày.", "40 3 * * *",
            job => job.Execute()),

        Define<UrlContentFingerprintJob>(
            "url-content-fingerprint", "Dấu vân tay nội dung URL",
            "Tính lại dấu vân tay nội dung của bài viết, trang dịch vụ và tin tuyển dụng rồi chữa mốc ContentChangedAt — nguồn của lastmod trong sitemap. Dấu vân tay chưa có thì điền im lặng; lệch thì dời mốc và ghi cảnh báo kèm slug, vì lệch nghĩa là có đường sửa nào đó không tự đóng dấu. Không gọi ra ngoài. Chạy 1:01 sáng hằng ngày.", "1 1 * * *",
            job => job.Execute()),

        Define<SearchInventorySyncJob>(
            "search-inventory-sync", "Dựng hàng tồn kho URL từ sitemap",
            "Tải sitemap.xml công khai của website rồi dựng lại bảng SearchUrl: URL mới thì thêm, URL biến mất thì đánh dấu đã rơi khỏi sitemap, URL quay lại thì gỡ dấu. KHÔNG gọi ra công cụ tìm kiếm nào nên chạy được cả khi mọi công tắc còn tắt. Chạy 3:17 sáng hằng ngày.", "17 3 * * *",
            job => job.Execute(),
            autoRegister: false),

        Define<SearchIndexInspectJob>(
            "search-index-inspect", "Kiểm trạng thái index của URL",
            "Hỏi Google trạng thái index từng URL theo thứ tự ưu tiên: chưa từng kiểm, rồi URL sửa sau lần Google thu thập, rồi URL lâu chưa kiểm nhất. Dừng ở hạn mức Search.Google.InspectDailyBudget và dừng hẳn khi Google trả 429. Gác bởi công tắc Search.Google.Enabled. Chạy 3:47 sáng hằng ngày.", "47 3 * * *",
            job => job.Execute(),
            autoRegister: false),

        Define<SearchSitemapSubmitJob>(
            "search-sitemap-submit", "Đọc và nộp sitemap",
            "Đọc trạng thái tệp sitemap theo Google (lần tải gần nhất, số lỗi, số URL đếm được), rồi nộp lại tệp nếu 24 giờ qua có URL mới hoặc URL đổi lastmod. Công tắc Search.Google.SubmitEnabled còn tắt thì vẫn chạy hết logic và ghi nhật ký DryRun kèm danh sách URL sẽ nộp, không gửi gì. Chạy 4:17 sáng hằng ngày.", "17 4 * * *",
            job => job.Execute(),
            autoRegister: false),

        Define<SearchUrlNotifyJob>(
            "search-url-notify", "Báo URL vừa đổi cho Google",
            "Gửi hàng đợi SearchUrlNotification cho Google Indexing API — chỉ dùng cho tin tuyển dụng, vì Google chỉ nhận API này cho trang có dữ liệu JobPosting. Gộp các lần sửa trùng URL thành một lời gọi, dừng ở hạn mức Search.Google.IndexingDailyBudget và dừng hẳn khi Google trả 429. Gác bởi công tắc Search.Google.IndexingEnabled; công tắc còn tắt thì ghi nhật ký IndexingDryRun kèm danh sách URL sẽ báo rồi khép hàng đợi lại, không gửi gì. Chạy mỗi 15 phút, lệch khỏi phút tròn.", "7,22,37,52 * * * *",
            job => job.Execute(),
            autoRegister: false),

        Define<SearchAnalyticsPullJob>(
            "search-analytics-pull", "Kéo số liệu hiệu suất tìm kiếm",
            "Kéo lượt bấm, lượt hiển thị và vị trí trung bình từ Search Analytics về bảng SearchMetricDaily, ở bốn mức: toàn site, theo trang, theo truy vấn, và cặp trang × truy vấn. Chỉ nhận số Google ĐÃ chốt (dataState=final) nên không bao giờ ghi một con số còn thay đổi. Mỗi lượt kéo lại cửa sổ Search.Google.AnalyticsWindowDays ngày gần nhất, cố ý chồng lên lượt trước vì Google còn sửa số của vài ngày gần đây; kéo lại không nhân đôi dữ liệu. Là lời gọi ĐỌC nên gác bởi công tắc Search.Google.Enabled, không phải công tắc ghi. Chạy 5:23 sáng hằng ngày.", "23 5 * * *",
            job => job.Execute(),
            autoRegister: false),

        Define<SearchAnalyticsBackfillJob>(
            "search-analytics-backfill", "Kéo bù lịch sử hiệu suất tìm kiếm (bấm tay)",
            "Kéo ngược Search.Google.AnalyticsBackfillMonths tháng số liệu hiệu suất tìm kiếm — toàn bộ phần Google còn giữ (16 tháng rồi Google xoá). Là việc CHẠY MỘT LẦN: lịch khai vào một ngày không tồn tại nên nó chỉ chạy khi có người bấm. Kéo từ gần tới xa theo lô 30 ngày và dừng ngay khi một lô hỏng, nên bấm lại là kéo tiếp chỗ dở. Chạy lại bao nhiêu lần cũng không sinh dòng trùng. Bấm nó MỘT LẦN sau khi bật công tắc Search.Google.Enabled.", "3 3 29 2 *",
            job => job.Execute(),
            autoRegister: false),

        Define<SearchApiLogCleanupJob>(
            "search-api-log-cleanup", "Dọn nhật ký đồng bộ công cụ tìm kiếm",
            "Xoá nhật ký lời gọi quá Search.ApiLogRetentionDays ngày (mặc định 30), nhật ký đổi trạng thái index quá 180 ngày, và các việc đã khép trong hàng đợi thông báo URL quá Search.ApiLogRetentionDays ngày. Việc CHƯA gửi thì không bao giờ bị dọn. Không gọi ra ngoài. Chạy 2:37 sáng hằng ngày.", "37 2 * * *",
            job => job.Execute()),

        Define<BotVisitCleanupJob>(
            "bot-visit-cleanup", "Dọn lượt bot ghé website",
            "Xoá hẳn những ngày lượt bot cũ hơn Search.BotVisit.RetentionDays (mặc định 90). Khác bảng số liệu hiệu suất tìm kiếm — bảng kia KHÔNG dọn vì Google xoá bản gốc sau 16 tháng, còn lượt bot chỉ trả lời câu hỏi về hiện tại. Không gọi ra ngoài. Chạy 2:47 sáng hằng ngày.", "47 2 * * *",
            job => job.Execute()),

        Define<AgencyWebEventDailyJob>(
            "network-gop-su-kien-ngay", "Gộp sự kiện trang bưu cục theo ngày",
            "Gộp sự kiện thô của trang bưu cục công khai (xem trang, bấm gọi, chỉ đường, Zalo…) thành số theo ngày cho báo cáo bưu cục và cột \"Gọi 30n\". Tính lại hôm qua và 2 ngày trước (bù lần chạy bị lỡ); mỗi ngày xoá số cũ rồi chèn lại nên chạy lại nhiều lần vẫn ra một bộ số. Chạy 1:10 sáng hằng ngày.", "10 1 * * *",
            job => job.Execute()),

        Define<AgencyWebEventCleanupJob>(
            "network-don-su-kien", "Dọn sự kiện trang bưu cục cũ",
            "Xoá sự kiện thô của trang bưu cục cũ hơn 13 tháng. Số theo ngày đã gộp vẫn giữ (báo cáo tháng cũ còn số lượt/phiên, chỉ mất bảng nguồn truy cập). Chạy 1:40 sáng hằng ngày.", "40 1 * * *",
            job => job.Execute()),

        // Bán số 2 — chép bảng LADA vào schema `analytics` để MCP đọc, thay vì
        // chọc thẳng dbo.*.
        Define<AnalyticsDimNightlyJob>(
            "analytics-nap-dim-dem", "Nạp danh mục cho MCP số liệu",
            "Chép lại 7 bảng danh mục vào schema analytics cho MCP tra cứu số liệu: chi nhánh, địa danh, loại hàng, đội xe (không biển số, xe chỉ có mã băm), dải cự ly, bảng giá công khai, tham số cước. Xoá rồi chèn lại trong một transaction nên chạy lại nhiều lần vẫn ra một bộ; mỗi lượt ghi một dòng analytics.LoadRun. Không làm gì khi Analytics:Enabled tắt. Chạy 1:20 sáng hằng ngày.", "20 1 * * *",
            job => job.Execute()),

        Define<AnalyticsShipmentFactJob>(
            "analytics-nap-fact-dem", "Nạp fact vận đơn + điểm dừng cho MCP số liệu",
            "Nạp lại bảng analytics.ShipmentFact (1 dòng / vận đơn, không dữ liệu cá nhân, tiền chưa VAT) cho các đơn tạo trong 35 ngày gần nhất và mọi đơn có thay đổi, lấy hàng hoặc giao hàng trong 3 ngày; gỡ dòng của đơn vừa bị xoá. Ngay sau đó dựng lại điểm dừng ước lượng analytics.StopFact (định nghĩa ĐD-1, không lưu địa chỉ) của 35 ngày gần nhất từ fact vừa nạp. Xoá rồi chèn lại (theo lô 1.000 đơn / theo tháng) nên chạy lại nhiều lần vẫn ra một bộ; mỗi lượt ghi dòng analytics.LoadRun chủ đề shipments và stops. Không làm gì khi Analytics:Enabled tắt. Chạy 1:30 sáng hằng ngày, sau job nạp danh mục.", "30 1 * * *",
            job => job.Execute(AnalyticsShipmentLoadMode.Nightly)),

        // Nạp lại cả cửa sổ + dựng lại toàn bộ điểm dừng — lần đầu lên production,
        // khi đổi định nghĩa cột, và sau khi đổi AppConfig Analytics.StopGapMinutes.
        // Khai vào ngày 31/2 để lịch không bao giờ tới; chạy tay trong Dashboard (Trigger).
        Define<AnalyticsShipmentFactJob>(
            "analytics-nap-lai-400-ngay", "Nạp lại 400 ngày fact vận đơn + điểm dừng (bấm tay)",
            "Nạp lại TOÀN BỘ bảng analytics.ShipmentFact cho mọi đơn tạo, lấy hoặc giao trong 400 ngày gần nhất, rồi gỡ dòng không còn trong cửa sổ (đơn đã xoá, đơn quá cũ); sau đó dựng lại toàn bộ điểm dừng analytics.StopFact của 400 ngày. Bảng vẫn đọc được trong lúc chạy vì mỗi lô xoá–chèn trong transaction riêng. Là việc CHẠY MỘT LẦN (lần đầu lên production, khi đổi định nghĩa cột, hoặc sau khi đổi AppConfig Analytics.StopGapMinutes): lịch khai vào ngày 31/2 (không bao giờ tới) nên chỉ chạy khi có người bấm. Chờ khoá nếu job đêm đang chạy. Không làm gì khi Analytics:Enabled tắt.", "0 0 31 2 *",
            job => job.Execute(AnalyticsShipmentLoadMode.Rebuild),
            autoRegister: false),

        Define<AnalyticsCallLogCleanupJob>(
            "analytics-don-log-12-thang", "Dọn nhật ký lời gọi MCP số liệu",
            "Xoá dòng dbo.AnalyticsCallLog cũ hơn 12 tháng (yêu cầu giữ nhật ký lời gọi 12 tháng), xoá theo lô 5.000 dòng. Không làm gì khi Analytics:Enabled tắt. Chạy 2:53 sáng Chủ nhật hằng tuần.", "53 2 * * 0",
            job => job.Execute()),

        // Không tự đăng ký: chỉ chạy khi người vận hành bấm Đăng ký trên trang Tác vụ nền.
        Define<VatInvoiceSyncJob>(
            "vat-invoice-sync", "Đồng bộ hoá đơn VAT",
            "Đồng bộ hoá đơn VAT của ngày hôm trước từ nhà cung cấp hoá đơn điện tử. Lịch mặc định 3:00 sáng hằng ngày.", "0 3 * * *",
            job => job.Execute(),
            autoRegister: false),

        Define<FranchiseLedgerRecheckJob>(
            "franchise-ledger-recheck", "Đối chiếu Ví bưu cục nhượng quyền",
            "Đối chiếu lại Ví của các đơn có cập nhật trong FranchiseWallet.RecheckDays ngày gần nhất dính tới bưu cục nhượng quyền và các đơn còn vấn đề mở: bù dòng bị sót khi móc sự kiện lỗi, ghi phải thu / phải nộp cho tiền thu ở màn thu ngân, đóng dấu đơn từ app khách. Idempotent. Lịch mặc định 2:17 sáng hằng ngày.",
            "17 2 * * *",
            job => job.Execute()),

        // Sáng mùng 1 lập nháp kỳ tháng trước; mỗi ngày tự xác nhận phiếu quá hạn
        // ConfirmWorkingDays ngày làm việc.
        Define<FranchiseSettlementMonthlyJob>(
            "franchise-settlement-monthly", "Lập nháp phiếu đối soát bưu cục nhượng quyền",
            "Sáng mùng 1 lập NHÁP phiếu đối soát kỳ tháng trước cho mỗi ví bưu cục nhượng quyền có dòng chốt trong kỳ (phiếu nháp đã có thì làm mới). Không phát hành — kế toán xem, điều chỉnh rồi bấm phát hành. Bỏ qua bưu cục còn phiếu kỳ trước chưa khoá. Lịch mặc định 6:07 sáng ngày 1 hằng tháng.",
            "7 6 1 * *",
            job => job.Execute()),

        Define<FranchiseSettlementAutoConfirmJob>(
            "franchise-settlement-auto-confirm", "Tự xác nhận phiếu đối soát bưu cục quá hạn",
            "Phiếu đã phát hành mà bưu cục không xác nhận trong FranchiseSettlement.ConfirmWorkingDays ngày làm việc (Thứ Hai – Thứ Bảy, trừ ngày lễ) thì tự chuyển sang Đã xác nhận. Lịch mặc định 0:20 sáng hằng ngày.",
            "20 0 * * *",
            job => job.Execute()),

        // Bảng giá nội bộ: nhắc mỗi ngày một lần về bản giá bắt đầu áp dụng sau
        // đúng ReminderDaysBefore ngày, và nhắc chủ bưu cục có phiếu đối soát hết
        // hạn xác nhận hôm nay.
        Define<InternalPriceEffectiveReminderJob>(
            "internal-price-effective-reminder", "Nhắc bưu cục bảng giá nội bộ sắp áp dụng / hạn xác nhận phiếu",
            "Báo user bưu cục nhượng quyền (role InternalPrice.View + quản lý bưu cục) về bản giá nội bộ bắt đầu áp dụng sau đúng InternalPrice.ReminderDaysBefore ngày, và chủ bưu cục (role FranchiseSettlement.Confirm) có phiếu đối soát hết hạn xác nhận hôm nay. Lịch mặc định 8:04 sáng hằng ngày.",
            "4 8 * * *",
            job => job.Execute()),

        // Bảng tin nội bộ: đăng bài hẹn giờ + lưu trữ bài quá ngày.
        Define<InternalNewsScheduleJob>(
            "internal-news-schedule", "Bảng tin: đăng theo lịch và lưu trữ hết hạn",
            "Bài Bảng tin nội bộ hẹn giờ đã tới giờ thì đăng (chụp nội dung + gửi chuông cho đúng đối tượng, kiểm lại phạm vi theo quyền hiện tại của người hẹn giờ — không còn quyền thì đưa bài về nháp); bài đã đăng quá ngày tự lưu trữ thì chuyển sang Đã lưu trữ. Idempotent: chạy chồng không đăng hai lần. Lịch mặc định 5 phút một lần.",
            "*/5 * * * *",
            job => job.Execute()),

        // Phạt nộp tiền trễ tự động: không tự đăng ký; người vận hành bật ở trang
        // Tác vụ nền.
        Define<AutoPenaltyJob>(
            "auto-penalty-check", "Phạt nộp tiền trễ tự động",
            "Dò người đang cầm tiền COD quá hạn nộp và sinh phiếu phạt theo cấu hình phạt tự động. Lịch mặc định 10:30 sáng hằng ngày (sau giờ chốt 10:00).",
            "30 10 * * *",
            job => job.Execute(),
            autoRegister: false),
    ];

    /// <summary>
    /// Ordinal, case-sensitive linear scan over All. Returns null when no definition has that id,
    /// so callers must handle the missing case; "Notification-Cleanup" does not match
    /// "notification-cleanup".
    /// </summary>
    public static RecurringJobDefinition? Find(string id) =>
        All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Reads the pause set from storage on every call with no caching, so a change committed by
    /// SetPaused shows up on the very next call.
    /// </summary>
    public static HashSet<string> GetPausedIds(JobStorage storage)
    {
        // The connection is disposed when the method returns, after the set has already been
        // fetched into the returned HashSet.
        using var connection = storage.GetConnection();
        // Falls back to an empty set when storage returns null, so callers can use Contains
        // without a null check. A key that was never written therefore means no job is paused.
        return connection.GetAllItemsFromSet(PausedSetKey) ?? new HashSet<string>();
    }

    /// <summary>
    /// Adding an id already in the set, or removing one that is absent, leaves the set as it was,
    /// so repeated calls change nothing more. Only the set is edited here; the recurring job itself
    /// is removed or re-added when RegisterAutoJobs next reads the set. The id is not checked
    /// against All, so an unknown id is stored as given and simply never matches a definition.
    /// </summary>
    public static void SetPaused(JobStorage storage, string id, bool paused)
    {
        using var connection = storage.GetConnection();
        // Set changes are queued on a write transaction rather than applied directly to the
        // connection.
        using var transaction = connection.CreateWriteTransaction();
        if (paused) transaction.AddToSet(PausedSetKey, id);
        else transaction.RemoveFromSet(PausedSetKey, id);
        // Until this call the queued add or remove is not applied to storage.
        transaction.Commit();
    }

    // Đăng ký mọi job tự động của danh mục (thứ tự trong All = thứ tự trên trang Hangfire).
    // Job đang tạm dừng thì gỡ hẳn khỏi Hangfire, để không tự chạy cho đến khi bật lại.
    public static IReadOnlyList<string> RegisterAutoJobs(IRecurringJobManager manager, JobStorage storage)
    {
        // Pause state is read once, before the loop, so a SetPaused made while the loop runs takes
        // effect only on the next call.
        var paused = GetPausedIds(storage);
        // Gets one readable line per definition, whichever branch it takes, so with the current
        // list the result has 36 lines in All order.
        var log = new List<string>();
        foreach (var def in All)
        {
            // The manual-only check comes before the pause check. A manual job that is also paused
            // lands here and is left alone: it is neither added nor removed, so an earlier manual
            // registration of it stays in Hangfire.
            if (!def.AutoRegister)
            {
                log.Add($"{def.Id}: không tự đăng ký (chỉ chạy khi bấm Đăng ký trên trang Tác vụ nền)");
                continue;
            }
            // For auto-registered jobs a pause outranks registration, so a paused job is never
            // re-added here even though its definition is unchanged.
            if (paused.Contains(def.Id))
            {
                // RemoveIfExists does nothing when the id is not registered, so this works on an
                // empty store. This call is what actually stops a job that was scheduled before it
                // was paused; SetPaused alone does not.
                manager.RemoveIfExists(def.Id);
                log.Add($"{def.Id}: ĐANG TẠM DỪNG, không đăng ký");
                continue;
            }
            // Invokes the delegate built in Define, which is AddOrUpdate keyed by Id. An existing
            // job with that id is overwritten with the current cron, expression and time zone, so
            // running this repeatedly brings storage into line with the list instead of adding
            // copies.
            def.Register(manager);
            // The cron is logged exactly as written but is evaluated in VietnamTimeZone. For
            // example, "15 5 1 * *" means 05:15 local time on the first day of every month.
            log.Add($"{def.Id}: đã đăng ký, cron {def.Cron} (giờ Việt Nam)");
        }
        return log;
    }

    /// <summary>
    /// Generic over the job class, so the method expression is checked against TJob at compile
    /// time. Hangfire creates a TJob instance when the job runs. autoRegister defaults to true, so
    /// only entries that pass false are skipped by RegisterAutoJobs.
    /// </summary>
    private static RecurringJobDefinition Define<TJob>(
        string id, string displayName, string description, string cron,
        Expression<Func<TJob, Task>> methodCall, bool autoRegister = true)
    {
        // Takes the called method's name from the expression tree to build the label. For job =>
        // job.Execute(AnalyticsShipmentLoadMode.Nightly) the body is a MethodCallExpression,
        // giving "Execute" and JobName "AnalyticsShipmentFactJob.Execute". Arguments are not part
        // of the name, so both analytics fact entries share that JobName. A body that is not a
        // direct method call falls back to "Execute".
        string jobName = (methodCall.Body as MethodCallExpression)?.Method.Name ?? "Execute";
        // Register is a closure over id, methodCall and cron. Nothing is scheduled when the
        // definition is built; each call of Register with a manager re-applies the same id,
        // expression, cron and time zone.
        return new RecurringJobDefinition
        {
            Id = id,
            DisplayName = displayName,
            Description = description,
            Cron = cron,
            JobName = $"{typeof(TJob).Name}.{jobName}",
            AutoRegister = autoRegister,
            Register = manager => manager.AddOrUpdate(id, methodCall, cron, new RecurringJobOptions { TimeZone = VietnamTimeZone })
        };
    }
}

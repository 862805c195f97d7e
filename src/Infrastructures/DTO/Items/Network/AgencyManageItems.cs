using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    /// <summary>
    /// Một dòng trong lịch sử phiên bản hồ sơ.
    /// </summary>
    public class AgencyProfileVersionItem
    {
        /// <summary>
        /// Version numbers identify a row within one agency only, and are not unique across
        /// agencies.
        /// </summary>
        public int VersionNo { get; set; }

        /// <summary>Họ tên người chốt (freeze lúc đó).</summary>
        public string ChangedBy { get; set; } = string.Empty;

        public string? ChangeNote { get; set; }

        public DateTimeOffset? CreatedTime { get; set; }

        /// <summary>
        /// At most one item in a list should carry this flag, matching CurrentVersionNo of the
        /// list.
        /// </summary>
        public bool IsCurrent { get; set; }
    }

    /// <summary>
    /// Lịch sử phiên bản của một bưu cục.
    /// </summary>
    public class AgencyProfileVersionList
    {
        public int AgencyId { get; set; }

        /// <summary>Phiên bản đang xuất bản.</summary>
        public int CurrentVersionNo { get; set; }

        /// <summary>Tổng số phiên bản.</summary>
        public int TotalRecord { get; set; }

        public List<AgencyProfileVersionItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Chi tiết một phiên bản hồ sơ.
    /// </summary>
    public class AgencyProfileVersionDetailItem
    {
        public int AgencyId { get; set; }
        public int VersionNo { get; set; }

        public string ChangedBy { get; set; } = string.Empty;
        public string? ChangeNote { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        public bool IsCurrent { get; set; }

        /// <summary>
        /// Never null by default, so a detail with no loaded snapshot shows empty fields instead of
        /// failing.
        /// </summary>
        public AgencyProfileSnapshot Snapshot { get; set; } = new AgencyProfileSnapshot();
    }

    /// <summary>Một cặp Id/Tên cho danh sách thả xuống.</summary>
    public class AgencyLookupOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Danh sách cho các ô chọn của màn hình hồ sơ bưu cục.
    /// </summary>
    public class AgencyProfileLookups
    {
        public List<AgencyLookupOption> Provinces { get; set; } = [];

        public List<AgencyRoutePageOption> RoutePages { get; set; } = [];

        public List<AgencyLookupOption> GoodsTypes { get; set; } = [];

        public List<AgencyWithoutProfileOption> AgenciesWithoutProfile { get; set; } = [];

        public List<AgencyLookupOption> Regions { get; set; } = [];

        public List<AgencyLookupOption> AgencyTypes { get; set; } = [];

        public List<AgencyLookupOption> PublishStatuses { get; set; } = [];

        public List<AgencyLookupOption> RouteRoles { get; set; } = [];

        public List<AgencyLookupOption> FieldGroups { get; set; } = [];

        public bool PublicPagesEnabled { get; set; }
    }

    /// <summary>
    /// Một dòng trong danh sách yêu cầu sửa.
    /// </summary>
    public class AgencyChangeRequestItem
    {
        public int Id { get; set; }
        public int AgencyId { get; set; }

        public string AgencyCode { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;

        public AgencyFieldGroup FieldGroup { get; set; }
        public string FieldGroupName { get; set; } = string.Empty;

        public AgencyChangeRequestStatus Status { get; set; }
        public string StatusName { get; set; } = string.Empty;

        public string Summary { get; set; } = string.Empty;

        public string? RequestNote { get; set; }
        public string RequestedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? CreatedTime { get; set; }

        public string? ReviewedByUserName { get; set; }
        public DateTimeOffset? ReviewedAt { get; set; }
        public string? ReviewNote { get; set; }

        /// <summary>
        /// The version the requester was editing against; when it differs from CurrentVersionNo the
        /// profile has moved on since the request was made.
        /// </summary>
        public int BaseVersionNo { get; set; }
        public int CurrentVersionNo { get; set; }

        /// <summary>
        /// Phiên bản được tạo khi yêu cầu được áp dụng.
        /// </summary>
        public int? AppliedVersionNo { get; set; }

        /// <summary>
        /// Field-level changes of the request; Summary is the short text form shown in lists.
        /// </summary>
        public List<AgencyChangeRequestChange> Changes { get; set; } = [];
    }

    /// <summary>
    /// Danh sách yêu cầu sửa.
    /// </summary>
    public class AgencyChangeRequestList
    {
        public int TotalRecord { get; set; }

        /// <summary>Số yêu cầu đang chờ duyệt.</summary>
        public int PendingCount { get; set; }

        public List<AgencyChangeRequestItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Một yêu cầu sửa đang chờ duyệt.
    /// </summary>
    public class AgencyPendingChangeRequestItem
    {
        public int Id { get; set; }
        public AgencyFieldGroup FieldGroup { get; set; }

        public string Summary { get; set; } = string.Empty;

        public string RequestedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? CreatedTime { get; set; }
    }

    /// <summary>
    /// Kết quả của việc thêm/tắt một khoảng ngoại lệ hàng loạt.
    /// </summary>
    public class AgencyBulkExceptionResult
    {
        /// <summary>
        /// Số bưu cục có thay đổi.
        /// </summary>
        public int ChangedCount { get; set; }

        /// <summary>
        /// Số bưu cục đã có sẵn giá trị bị yêu cầu.
        /// </summary>
        public int UnchangedCount { get; set; }

        /// <summary>
        /// The dates touched by the bulk action, one entry per day of the range, in the same text
        /// form as the report dates.
        /// </summary>
        public List<string> Dates { get; set; } = [];

        public List<AgencyBulkExceptionRow> Items { get; set; } = [];
    }

    /// <summary>
    /// Số đếm sự kiện web theo từng loại.
    /// </summary>
    public class AgencyWebCounts
    {
        /// <summary>
        /// Mỗi chỉ số có cặp lượt và phiên: lượt đếm sự kiện, còn phiên đếm số phiên khác nhau.
        /// </summary>
        public int PageViews { get; set; }

        public int PageViewSessions { get; set; }

        public int CallClicks { get; set; }

        public int CallSessions { get; set; }

        public int DirectionsClicks { get; set; }

        public int DirectionsSessions { get; set; }

        public int ZaloClicks { get; set; }
        public int ZaloSessions { get; set; }

        public int NearbyResults { get; set; }

        public int NearbySessions { get; set; }

        public int RouteWidgetClicks { get; set; }

        public int RouteWidgetSessions { get; set; }

        /// <summary>
        /// Tổng lượt của cả sáu loại.
        /// </summary>
        public int Total
            => PageViews + CallClicks + DirectionsClicks + ZaloClicks
                + NearbyResults + RouteWidgetClicks;

        /// <summary>
        /// Adds one aggregated batch into the matching pair; calls accumulate, so adding the same
        /// day twice doubles both the count and its sessions. An event type not listed here is
        /// dropped silently and never reaches Total.
        /// </summary>
        public void Add(AgencyWebEventType type, int count, int sessions)
        {
            switch (type)
            {
                case AgencyWebEventType.PageView: PageViews += count; PageViewSessions += sessions; break;
                case AgencyWebEventType.CallClick: CallClicks += count; CallSessions += sessions; break;
                case AgencyWebEventType.DirectionsClick: DirectionsClicks += count; DirectionsSessions += sessions; break;
                case AgencyWebEventType.ZaloClick: ZaloClicks += count; ZaloSessions += sessions; break;
                case AgencyWebEventType.NearbyResult: NearbyResults += count; NearbySessions += sessions; break;
                case AgencyWebEventType.RouteWidgetClick: RouteWidgetClicks += count; RouteWidgetSessions += sessions; break;
            }
        }

        /// <summary>
        /// Overwrites rather than adds, for when distinct sessions across several days must be
        /// recounted as a whole: summing per-day distinct sessions would count a session spanning
        /// two days twice. Click counts are left untouched.
        /// </summary>
        public void SetSessions(AgencyWebEventType type, int sessions)
        {
            switch (type)
            {
                case AgencyWebEventType.PageView: PageViewSessions = sessions; break;
                case AgencyWebEventType.CallClick: CallSessions = sessions; break;
                case AgencyWebEventType.DirectionsClick: DirectionsSessions = sessions; break;
                case AgencyWebEventType.ZaloClick: ZaloSessions = sessions; break;
                case AgencyWebEventType.NearbyResult: NearbySessions = sessions; break;
                case AgencyWebEventType.RouteWidgetClick: RouteWidgetSessions = sessions; break;
            }
        }
    }

    /// <summary>
    /// Báo cáo web của bưu cục.
    /// </summary>
    public class AgencyWebReport
    {
        /// <summary>
        /// Ngày gần nhất đã tổng hợp (yyyy-MM-dd).
        /// </summary>
        public string? LastAggregatedDate { get; set; }

        /// <summary>
        /// Còn bản ghi chi tiết của khoảng xem.
        /// </summary>
        public bool RawAvailable { get; set; }

        /// <summary>
        /// Tells the screen whether the session figures in Totals were recounted exactly, or are
        /// only sums of stored per-day values that may count one session more than once.
        /// </summary>
        public bool SessionsExact { get; set; }

        /// <summary>
        /// Month and the From/To range are plain strings; the date ones use the yyyy-MM-dd form, so
        /// they compare correctly as text.
        /// </summary>
        public string Month { get; set; } = string.Empty;

        /// <summary>
        /// Khoảng xem (yyyy-MM-dd).
        /// </summary>
        public string From { get; set; } = string.Empty;

        public string To { get; set; } = string.Empty;

        /// <summary>
        /// Tổng trong khoảng xem.
        /// </summary>
        public AgencyWebCounts Totals { get; set; } = new AgencyWebCounts();

        /// <summary>Một dòng theo bưu cục.</summary>
        public List<AgencyWebReportRow> Rows { get; set; } = [];

        /// <summary>Một dòng theo ngày — vẽ biểu đồ.</summary>
        public List<AgencyWebReportDay> Daily { get; set; } = [];

        /// <summary>Theo nguồn truy cập.</summary>
        public List<AgencyWebReportBreakdown> Sources { get; set; } = [];

        /// <summary>Theo trang đã xem.</summary>
        public List<AgencyWebReportBreakdown> Pages { get; set; } = [];

        public List<AgencyLookupOption> Agencies { get; set; } = [];

        public List<AgencyLookupOption> Regions { get; set; } = [];
    }

    /// <summary>
    /// Chỉ số của một ngày.
    /// </summary>
    public class AgencyWebReportDay
    {
        public string Date { get; set; } = string.Empty;
        public AgencyWebCounts Counts { get; set; } = new AgencyWebCounts();
    }

    /// <summary>
    /// Một lát cắt theo nguồn hoặc trang đã xem.
    /// </summary>
    public class AgencyWebReportBreakdown
    {
        public string Label { get; set; } = string.Empty;
        public AgencyWebCounts Counts { get; set; } = new AgencyWebCounts();
    }

}

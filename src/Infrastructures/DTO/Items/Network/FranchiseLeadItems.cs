/*
 * Carries franchise leads from the service layer to callers: the lead itself, its status timeline,
 * its change history, the option lists for filtering, and the outcomes of single and bulk
 * operations. The item classes only hold data and contain no logic. The two result classes derive
 * from BaseResult, and their static factories are the one place that fills in Result, Message and
 * the flags that go with them. Because of this, a caller can check one field to tell a not-found
 * lead apart from invalid input.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    /// <summary>
    /// Each enum field, such as Status or Channel, sits next to a display name that this class
    /// never derives, so whoever builds the item must set both.
    /// </summary>
    public class FranchiseLeadItem
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;

        public string ProvinceCode { get; set; } = string.Empty;
        public string ProvinceName { get; set; } = string.Empty;
        public string? Area { get; set; }

        public string? BusinessStatus { get; set; }
        public string? BusinessStatusName { get; set; }
        public string? Occupation { get; set; }
        public bool NotifyWhenOpen { get; set; }
        public FranchiseLeadStatus Status { get; set; }
        public string StatusName { get; set; } = string.Empty;
        public string? StatusNote { get; set; }
        public DateTimeOffset? AppointmentAt { get; set; }
        public string? AppointmentPlace { get; set; }

        public FranchiseLeadAccessCodeItem? AccessCode { get; set; }

        /// <summary>
        /// PicId and PicUserName are both nullable, so an item can carry neither of them.
        /// </summary>
        public int? PicId { get; set; }
        public string? PicUserName { get; set; }
        public FranchiseLeadChannel Channel { get; set; }
        public string ChannelName { get; set; } = string.Empty;
        public string CreatedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? CreatedTime { get; set; }
        public string UpdatedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? UpdatedTime { get; set; }
        public DateTimeOffset? PortalLastSeenAt { get; set; }

        /// <summary>
        /// These permission flags are carried on the row and are not computed here; their values
        /// come from whoever builds the item.
        /// </summary>
        public bool CanViewAccessCode { get; set; }
        public bool CanCreateAccessCode { get; set; }
    }

    /// <summary>
    /// Dòng thời gian trạng thái của một đăng ký.
    /// </summary>
    public class FranchiseLeadTimelineItem
    {
        public int Id { get; set; }
        public List<FranchiseLeadStatusSpanItem> Spans { get; set; } = [];
    }

    /// <summary>
    /// Một chặng nằm trong một trạng thái.
    /// </summary>
    public class FranchiseLeadStatusSpanItem
    {
        public FranchiseLeadStatus Status { get; set; }
        public string StatusName { get; set; } = string.Empty;
        /// <summary>
        /// From is required, but To is nullable, so an open span is marked by null rather than by a
        /// chosen date.
        /// </summary>
        public DateTimeOffset From { get; set; }

        /// <summary>
        /// Để trống với chặng hiện tại.
        /// </summary>
        public DateTimeOffset? To { get; set; }
    }

    /// <summary>
    /// Một dòng lịch sử thay đổi của đăng ký nhượng quyền.
    /// </summary>
    public class FranchiseLeadHistoryItem
    {
        public int Id { get; set; }
        public FranchiseLeadHistoryAction Action { get; set; }
        public string ActionName { get; set; } = string.Empty;
        /// <summary>
        /// The old and new status fields and their names are all nullable, so an entry can leave
        /// them empty when no status changed.
        /// </summary>
        public FranchiseLeadStatus? OldStatus { get; set; }
        public string? OldStatusName { get; set; }
        public FranchiseLeadStatus? NewStatus { get; set; }
        public string? NewStatusName { get; set; }
        public List<string> Changes { get; set; } = [];
        public string? Note { get; set; }
        public string CreatedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? CreatedTime { get; set; }
    }

    /// <summary>
    /// Các danh mục của màn hình lọc.
    /// </summary>
    public class FranchiseLeadFilterOptionsItem
    {
        /// <summary>
        /// Statuses and all three channel lists use the integer Value/Name pair, while Provinces
        /// and BusinessStatuses use the code-based option type.
        /// </summary>
        public List<FranchiseLeadStatusOption> Statuses { get; set; } = [];
        public List<FranchiseLeadCodeOption> Provinces { get; set; } = [];
        public List<FranchiseLeadCodeOption> BusinessStatuses { get; set; } = [];
        public List<FranchiseLeadStatusOption> Channels { get; set; } = [];

        /// <summary>
        /// Các kênh được chọn khi thêm mới bằng tay.
        /// </summary>
        public List<FranchiseLeadStatusOption> ManualChannels { get; set; } = [];
    }

    /// <summary>
    /// Cặp giá trị/tên cho danh sách chọn.
    /// </summary>
    public class FranchiseLeadStatusOption
    {
        public int Value { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Invalid leaves IsNotFound false and NotFound sets it, which lets a caller tell a missing
    /// lead from bad input even though both carry Result.NotOk.
    /// </summary>
    public class FranchiseLeadResult : BaseResult
    {
        public bool IsNotFound { get; set; }
        public int Id { get; set; }

        /// <summary>
        /// Số mã truy cập bị thu hồi.
        /// </summary>
        public int RevokedAccessCodeCount { get; set; }

        /// <summary>
        /// Id defaults to 0, so Ok() returns Id 0 and Ok(42) returns Id 42.
        /// </summary>
        public static FranchiseLeadResult Ok(int id = 0)
            => new FranchiseLeadResult { Result = Result.Ok, Id = id };

        public static FranchiseLeadResult NotFound()
            => new FranchiseLeadResult { Result = Result.NotOk, IsNotFound = true, Message = "Không tìm thấy đăng ký nhượng quyền." };

        public static FranchiseLeadResult Invalid(string message)
            => new FranchiseLeadResult { Result = Result.NotOk, Message = message };
    }

    /// <summary>
    /// Kết quả phân công hàng loạt.
    /// </summary>
    public class FranchiseLeadAssignManyResult : BaseResult
    {
        /// <summary>
        /// A bulk assignment splits its outcome into three counters, so each requested lead can be
        /// counted as assigned, unchanged or not found.
        /// </summary>
        public int AssignedCount { get; set; }
        public int UnchangedCount { get; set; }
        public int NotFoundCount { get; set; }
        public string? PicUserName { get; set; }

        /// <summary>
        /// Invalid is the only factory here; it leaves every counter at zero and PicUserName null.
        /// </summary>
        public static FranchiseLeadAssignManyResult Invalid(string message)
            => new FranchiseLeadAssignManyResult { Result = Result.NotOk, Message = message };
    }
}

#region USING

using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Lada.Framework.DTO;

#endregion

namespace Soldevel.BackEnd.Infrastructures.Services.Settings;

/// <summary>
/// Service quản lý == giám sát Hangfire == Settings -> Cron Jobs.
/// 2 nhóm == <b>Recurring (Cron định kỳ)</b> + <b>Background (One-off)</b>.
/// </summary>
public interface IHangfireJobService
{
    /// <summary>
    /// Tổng quan == số liệu thống kê hàng đợi Background.
    /// </summary>
    HangfireOverviewItem GetOverview();

    /// <summary>
    /// Lấy danh sách Recurring Jobs.
    /// </summary>
    List<HangfireRecurringJobItem> GetRecurringJobs();

    /// <summary>
    /// Kích hoạt chạy job ngay.
    /// </summary>
    BaseResult TriggerRecurringJob(string id);

    /// <summary>
    /// Tạm dừng job.
    /// </summary>
    BaseResult PauseRecurringJob(string id);

    /// <summary>
    /// Đăng ký lại job — phục hồi job đã xóa/tạm dừng.
    /// </summary>
    BaseResult RegisterRecurringJob(string id);

    /// <summary>
    /// Xóa job khỏi danh sách đăng ký.
    /// </summary>
    BaseResult RemoveRecurringJob(string id);

    /// <summary>
    /// Danh sách Background Jobs theo nhóm trạng thái + phân trang.
    /// </summary>
    HangfireJobPageItem GetJobs(string? state, int from, int count);

    /// <summary>
    /// Chi tiết 1 Background Job.
    /// </summary>
    HangfireJobDetailItem GetJobDetail(string jobId);

    /// <summary>
    /// Chạy lại 1 background job.
    /// </summary>
    BaseResult RequeueJob(string jobId);

    /// <summary>
    /// Xóa 1 background job khỏi hàng đợi.
    /// </summary>
    BaseResult DeleteJob(string jobId);
}

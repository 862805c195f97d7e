namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Settings
{
    /// <summary>
    /// Snapshot of one running Hangfire server for the monitoring screen.
    /// </summary>
    public class HangfireServerItem
    {
        public string Name { get; set; } = "";
        public int WorkersCount { get; set; }
        /// <summary>
        /// Queues the server listens on, packed into a single string.
        /// </summary>
        public string Queues { get; set; } = "";
        public DateTimeOffset? StartedAt { get; set; }
        /// <summary>
        /// Last heartbeat time; an old value suggests the server has stopped.
        /// </summary>
        public DateTimeOffset? Heartbeat { get; set; }
    }

    /// <summary>
    /// Queue depth. Fetched is nullable because it may not be reported for every queue.
    /// </summary>
    public class HangfireQueueItem
    {
        public string Name { get; set; } = "";
        public long Length { get; set; }
        /// <summary>
        /// Null means no fetched count was given, which is different from zero.
        /// </summary>
        public long? Fetched { get; set; }
    }

    /// <summary>
    /// Recurring job as shown in settings, combining Hangfire state with the app's own catalog
    /// metadata.
    /// </summary>
    public class HangfireRecurringJobItem
    {
        public string Id { get; set; } = "";
        public string Cron { get; set; } = "";
        /// <summary>
        /// The cron expression is read in this time zone, so the same Cron can fire at different
        /// UTC instants.
        /// </summary>
        public string TimeZoneId { get; set; } = "";
        public string Queue { get; set; } = "";
        public string JobName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Schedule used when the job was registered automatically, kept so an edited Cron can be
        /// compared to it.
        /// </summary>
        public string DefaultCron { get; set; } = "";
        public DateTimeOffset? NextExecution { get; set; }
        public DateTimeOffset? LastExecution { get; set; }
        /// <summary>
        /// Null until the job has run at least once; LastJobState follows the same rule.
        /// </summary>
        public string? LastJobId { get; set; }
        public string? LastJobState { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        /// <summary>
        /// Holds the registration or schedule error text; null when there is none.
        /// </summary>
        public string? Error { get; set; }
        public int RetryAttempt { get; set; }
        /// <summary>True nếu đã xoá (Apis/Remove) — chỉ còn dữ liệu Hangfire, không chạy nữa.</summary>
        public bool Removed { get; set; }
        /// <summary>True nếu job nằm trong danh mục app (có hiển thị tên/mô tả thân thiện).</summary>
        public bool InCatalog { get; set; }
        /// <summary>True nếu job được tự đăng ký khi khởi động (app cài sẵn, khác do user tạo).</summary>
        public bool AutoRegister { get; set; }
        /// <summary>True nếu job đang được đăng ký (chạy) trong Hangfire.</summary>
        public bool IsRegistered { get; set; }
        /// <summary>True nếu job đang tạm dừng.</summary>
        public bool IsPaused { get; set; }
    }

    /// <summary>
    /// One job row in a state listing. At is the time it entered that state.
    /// </summary>
    public class HangfireJobItem
    {
        public string Id { get; set; } = "";
        public string JobName { get; set; } = "";
        public string State { get; set; } = "";
        public DateTimeOffset? At { get; set; }
        public DateTimeOffset? EnqueueAt { get; set; }
        /// <summary>
        /// Run time in milliseconds; null when the job has not finished or no duration was
        /// recorded.
        /// </summary>
        public long? DurationMs { get; set; }
        public string? Queue { get; set; }
        public string? ServerId { get; set; }
        public string? Reason { get; set; }
        public string? ExceptionType { get; set; }
        public string? ExceptionMessage { get; set; }
        /// <summary>
        /// Defaults to true; false marks a job that has since left the state being listed.
        /// </summary>
        public bool InState { get; set; } = true;
    }

    /// <summary>
    /// One page of jobs in a single state. From is the start offset, Count the page size, Total the
    /// full count.
    /// </summary>
    public class HangfireJobPageItem
    {
        public List<HangfireJobItem> Items { get; set; } = new();
        public int From { get; set; }
        public int Count { get; set; }
        public long Total { get; set; }
        public string State { get; set; } = "";
    }

    /// <summary>
    /// One entry in a job's state history, with Hangfire's state data as string pairs.
    /// </summary>
    public class HangfireJobStateItem
    {
        public string StateName { get; set; } = "";
        public string? Reason { get; set; }
        public DateTimeOffset? CreatedAt { get; set; }
        public Dictionary<string, string> Data { get; set; } = new();
    }
}

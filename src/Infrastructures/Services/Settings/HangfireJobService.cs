/*
 * Exposes Hangfire's dashboard data and controls to the settings screen. Reads go through the
 * storage's monitoring API or a short-lived storage connection, and every timestamp is turned into
 * Vietnam-zone DateTimeOffset values by ToVietnamTime. Recurring-job actions are checked against
 * RecurringJobCatalog, which holds the known job definitions and a paused flag kept in the same
 * JobStorage. Pause writes that flag before removing the schedule, and Register clears it before
 * scheduling again. One-off job actions pass straight to IBackgroundJobClient, and its boolean
 * result becomes a BadRequest or a success message.
 */
using Hangfire;
using Hangfire.Common;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Soldevel.BackEnd.Infrastructures.Jobs;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings
{
    public class HangfireJobService: IHangfireJobService
    {
        /// <summary>
        /// Upper bound for the page size in GetJobs, so one request cannot pull an unbounded slice
        /// of a state list.
        /// </summary>
        private const int MaxPageSize = 200;

        /// <summary>
        /// Shared zone used by ToVietnamTime. It is resolved once, when the class is first used, by
        /// its Windows id, which has a fixed UTC+7 offset.
        /// </summary>
        private static readonly TimeZoneInfo VietnamTimeZone =
            TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");

        /// <summary>
        /// Canonical state names accepted by GetJobs. Matching is case-insensitive, but the switch
        /// there compares against exactly these spellings.
        /// </summary>
        public static readonly string[] ListableStates =
            { "Processing", "Scheduled", "Enqueued", "Succeeded", "Failed", "Deleted" };

        /// <summary>
        /// Storage supplies both the monitoring API and raw connections, and it is also the place
        /// RecurringJobCatalog keeps its paused flags.
        /// </summary>
        private readonly JobStorage _storage;
        /// <summary>
        /// Used to create, remove and trigger recurring schedules by id.
        /// </summary>
        private readonly IRecurringJobManager _recurringJobManager;
        /// <summary>
        /// Used only for one-off job state changes (requeue and delete) by job id.
        /// </summary>
        private readonly IBackgroundJobClient _backgroundJobClient;

        public HangfireJobService(JobStorage storage, IRecurringJobManager recurringJobManager,
            IBackgroundJobClient backgroundJobClient)
        {
            _storage = storage;
            _recurringJobManager = recurringJobManager;
            _backgroundJobClient = backgroundJobClient;
        }

        /// <summary>
        /// Builds the dashboard summary from one GetStatistics call, then adds per-server and
        /// per-queue lists read in separate calls, so the counts and lists may differ slightly if
        /// jobs move in between.
        /// </summary>
        public HangfireOverviewItem GetOverview()
        {
            var monitoring = _storage.GetMonitoringApi();
            var stats = monitoring.GetStatistics();

            var overview = new HangfireOverviewItem
            {
                Servers = stats.Servers,
                Recurring = stats.Recurring,
                Enqueued = stats.Enqueued,
                Queues = stats.Queues,
                Scheduled = stats.Scheduled,
                Processing = stats.Processing,
                Succeeded = stats.Succeeded,
                Failed = stats.Failed,
                Deleted = stats.Deleted
            };

            // Servers are sorted by name so the list keeps a stable order between refreshes, and a
            // null queue list becomes an empty string.
            overview.ServerList = monitoring.Servers()
                .Select(s => new HangfireServerItem
                {
                    Name = s.Name,
                    WorkersCount = s.WorkersCount,
                    Queues = string.Join(", ", s.Queues ?? Array.Empty<string>()),
                    StartedAt = ToVietnamTime(s.StartedAt),
                    // Hangfire.PostgreSql stamps the heartbeat with the database's NOW(), which Npgsql's
                    // legacy timestamps hand back as local time (SQL Server's comes as UTC).
                    Heartbeat = ToVietnamTime(s.Heartbeat?.Kind == DateTimeKind.Local ? s.Heartbeat.Value.ToUniversalTime() : s.Heartbeat)
                })
                .OrderBy(s => s.Name)
                .ToList();

            // Queues keep the order the monitoring API returns them in.
            overview.QueueList = monitoring.Queues()
                .Select(q => new HangfireQueueItem
                {
                    Name = q.Name,
                    Length = q.Length,
                    Fetched = q.Fetched
                })
                .ToList();

            return overview;
        }

        /// <summary>
        /// Merges what Hangfire has stored with the static catalog, so every catalog job appears
        /// once whether it is scheduled or not, and ad-hoc jobs show up as well.
        /// </summary>
        public List<HangfireRecurringJobItem> GetRecurringJobs()
        {
            // Paused ids are read once up front and reused for both the stored rows and the
            // catalog-only rows below.
            var paused = RecurringJobCatalog.GetPausedIds(_storage);

            List<RecurringJobDto> storedEntries;
            // The connection is disposed right after the list is read, and the mapping below works
            // only on the in-memory copy.
            using (var connection = _storage.GetConnection())
                storedEntries = connection.GetRecurringJobs();

            var items = storedEntries.Select(r =>
            {
                // Tên + mô tả + cờ catalog/AutoRegister gắn lên theo Id trong danh mục — job đăng
                // ad-hoc không có trong danh mục thì lấy Id làm tên.
                var catalog = RecurringJobCatalog.Find(r.Id);
                // Missing cron, zone or queue fall back to "", "UTC" and "default". IsRegistered
                // is the inverse of the stored Removed flag, not a check against the catalog.
                return new HangfireRecurringJobItem
                {
                    Id = r.Id,
                    Cron = r.Cron ?? "",
                    TimeZoneId = r.TimeZoneId ?? "UTC",
                    Queue = r.Queue ?? "default",
                    JobName = DescribeJob(r.Job, r.LoadException),
                    NextExecution = ToVietnamTime(r.NextExecution),
                    LastExecution = ToVietnamTime(r.LastExecution),
                    LastJobId = r.LastJobId,
                    LastJobState = r.LastJobState,
                    CreatedAt = ToVietnamTime(r.CreatedAt),
                    Error = r.Error,
                    RetryAttempt = r.RetryAttempt,
                    Removed = r.Removed,
                    DisplayName = catalog?.DisplayName ?? r.Id,
                    Description = catalog?.Description ?? "",
                    InCatalog = catalog != null,
                    AutoRegister = catalog?.AutoRegister ?? false,
                    DefaultCron = catalog?.Cron ?? "",
                    IsRegistered = !r.Removed,
                    IsPaused = paused.Contains(r.Id)
                };
            }).ToList();

            // Thêm các entry trong danh mục mà Hangfire chưa lưu, để có thể bấm Đăng ký trên trang cài đặt.
            var storedIds = new HashSet<string>(
                storedEntries.Select(r => r.Id), StringComparer.Ordinal);
            // Only catalog ids absent from storage are added, compared ordinally. These rows get
            // the catalog cron, the Vietnam zone id and the default queue, with IsRegistered false
            // so the page offers registration.
            foreach (var def in RecurringJobCatalog.All.Where(d => !storedIds.Contains(d.Id)))
            {
                // No execution times, state or error are set here, because Hangfire holds no
                // record for these ids yet.
                items.Add(new HangfireRecurringJobItem
                {
                    Id = def.Id,
                    Cron = def.Cron,
                    TimeZoneId = "SE Asia Standard Time",
                    Queue = "default",
                    JobName = def.JobName,
                    DisplayName = def.DisplayName,
                    Description = def.Description,
                    InCatalog = true,
                    AutoRegister = def.AutoRegister,
                    DefaultCron = def.Cron,
                    IsRegistered = false,
                    IsPaused = paused.Contains(def.Id)
                });
            }

            // Sorting by Id mixes stored and catalog-only rows into one ordered list.
            return items.OrderBy(r => r.Id).ToList();
        }

        /// <summary>
        /// Only catalog jobs can be paused, because Register needs the catalog definition to
        /// rebuild the schedule later. The paused flag stays in storage until RegisterRecurringJob
        /// clears it.
        /// </summary>
        public BaseResult PauseRecurringJob(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return new BaseResult { Result = Result.BadRequest, Message = "Thiếu Id tác vụ định kỳ." };

            var definition = RecurringJobCatalog.Find(id);
            if (definition == null)
                return new BaseResult { Result = Result.BadRequest, Message = $"\"{id}\" không nằm trong danh mục nên không có cách đăng ký lại — hãy dùng Xoá." };

            // Cờ phải ghi trước khi xoá khỏi lịch — nếu chưa kịp đặt cờ "đang dừng"
            // thì safety net có thể đăng lại giữa chừng.
            RecurringJobCatalog.SetPaused(_storage, id, true);
            // Removal is idempotent, so pausing a job that is already unscheduled still succeeds
            // and only sets the flag.
            _recurringJobManager.RemoveIfExists(id);
            return new BaseResult { Message = $"Đã tạm dừng \"{definition.DisplayName}\". Job không chạy theo lịch nữa và không tự đăng ký lại khi API khởi động; bấm Đăng ký khi cần chạy tiếp." };
        }

        /// <summary>
        /// Registration always uses the catalog's cron and settings, so any schedule change made
        /// elsewhere to a catalog id is overwritten.
        /// </summary>
        public BaseResult RegisterRecurringJob(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return new BaseResult { Result = Result.BadRequest, Message = "Thiếu Id tác vụ định kỳ." };

            var definition = RecurringJobCatalog.Find(id);
            if (definition == null)
                return new BaseResult { Result = Result.BadRequest, Message = $"\"{id}\" không nằm trong danh mục RecurringJobCatalog nên không biết đăng ký thế nào." };

            RecurringJobCatalog.SetPaused(_storage, id, false); // Đăng ký lại thì gỡ cờ dừng.
            // The definition decides how the job is added to the manager. The success message
            // reports its default cron.
            definition.Register(_recurringJobManager);
            return new BaseResult { Message = $"Đã đăng ký \"{definition.DisplayName}\" với lịch {definition.Cron} (giờ Việt Nam)." };
        }

        /// <summary>
        /// Allowed only for ids outside the catalog, which are the ad-hoc schedules that nothing
        /// recreates at startup.
        /// </summary>
        public BaseResult RemoveRecurringJob(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return new BaseResult { Result = Result.BadRequest, Message = "Thiếu Id tác vụ định kỳ." };

            // Job trong danh mục muốn NGỪNG → dùng Tạm dừng. Xoá ngay sẽ bị khởi động lại API đăng ký lại (safety net ở RecurringJobCatalog.RegisterEnabled).
            if (RecurringJobCatalog.Find(id) != null)
                return new BaseResult { Result = Result.BadRequest, Message = $"\"{id}\" nằm trong danh mục — hãy dùng Tạm dừng; xoá xong khởi động lại API job sẽ được đăng ký lại." };

            // Tìm trong RecurringJobDto thay vì gọi thẳng RemoveIfExists: nếu id không tồn tại thì Hangfire sẽ thành công âm thầm, gây nhầm tưởng là đã tìm thấy job.
            using (var connection = _storage.GetConnection())
            {
                // Matches on exact id and ignores the Removed flag, so an entry marked removed
                // still counts as existing here.
                var exists = connection.GetRecurringJobs().Any(r => r.Id == id);
                if (!exists)
                    return new BaseResult { Result = Result.BadRequest, Message = $"Không tìm thấy tác vụ định kỳ \"{id}\"." };
            }

            // Between the check above and this call another process could remove the id, and
            // RemoveIfExists then simply does nothing.
            _recurringJobManager.RemoveIfExists(id);
            return new BaseResult { Message = $"Đã xoá \"{id}\" khỏi lịch Hangfire." };
        }

        /// <summary>
        /// Runs a stored recurring job once now without changing its schedule. Paused or
        /// catalog-only jobs are rejected because they have no live entry.
        /// </summary>
        public BaseResult TriggerRecurringJob(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return new BaseResult { Result = Result.BadRequest, Message = "Thiếu Id tác vụ định kỳ." };

            using (var connection = _storage.GetConnection())
            {
                // Unlike RemoveRecurringJob, entries flagged Removed are treated as missing.
                var exists = connection.GetRecurringJobs().Any(r => r.Id == id && !r.Removed);
                if (!exists)
                    return new BaseResult { Result = Result.BadRequest, Message = $"Không tìm thấy tác vụ định kỳ \"{id}\"." };
            }

            _recurringJobManager.Trigger(id);
            return new BaseResult { Message = $"Đã đưa tác vụ \"{id}\" vào hàng đợi chạy ngay." };
        }

        /// <summary>
        /// Returns one window of jobs in the given state, with the state's total count, for paging
        /// on the settings page.
        /// </summary>
        public HangfireJobPageItem GetJobs(string state, int from, int count)
        {
            // State lạ thì rơi về Succeeded.
            state = ListableStates.FirstOrDefault(s => string.Equals(s, state, StringComparison.OrdinalIgnoreCase)) ?? "Succeeded";
            // Negative offsets become 0. count is clamped, so 0 becomes 1 and 500 becomes 200.
            from = Math.Max(0, from);
            count = Math.Clamp(count, 1, MaxPageSize);

            var api = _storage.GetMonitoringApi();
            // The page echoes the normalized state, offset and count, so the caller sees what was
            // actually used.
            var page = new HangfireJobPageItem { State = state, From = from, Count = count };

            switch (state)
            {
                // Each case reads the total and the window from the matching monitoring call and
                // fills only the fields that state records.
                case "Processing":
                    page.Total = api.ProcessingCount();
                    page.Items = api.ProcessingJobs(from, count)
                        .Select(kv => new HangfireJobItem
                        {
                            Id = kv.Key,
                            State = state,
                            JobName = DescribeJob(kv.Value.Job, kv.Value.LoadException),
                            InState = kv.Value.InProcessingState,
                            At = ToVietnamTime(kv.Value.StartedAt),
                            ServerId = kv.Value.ServerId
                        }).ToList();
                    break;
                case "Scheduled":
                    page.Total = api.ScheduledCount();
                    page.Items = api.ScheduledJobs(from, count)
                        .Select(kv => new HangfireJobItem
                        {
                            Id = kv.Key,
                            State = state,
                            JobName = DescribeJob(kv.Value.Job, kv.Value.LoadException),
                            InState = kv.Value.InScheduledState,
                            At = ToVietnamTime(kv.Value.ScheduledAt),
                            EnqueueAt = ToVietnamTime(kv.Value.EnqueueAt)
                        }).ToList();
                    break;
                case "Enqueued":
                    // Enqueued jobs are kept per queue, so the total is summed over every queue
                    // and the from/count window is applied to the queues read one after another,
                    // skipping whole queues that lie before the offset.
                    var queues = api.Queues();
                    // Example: queues A with 3 jobs and B with 5, from=4, count=3. A is skipped
                    // whole, leaving a skip of 1. B is then read from index 1 for 3 jobs, and the
                    // loop stops at 3 items.
                    page.Total = queues.Sum(q => api.EnqueuedCount(q.Name));
                    var enqueuedItems = new List<HangfireJobItem>();
                    var enqueuedSkip = from;
                    foreach (var q in queues)
                    {
                        // Stops once the window is full, so later queues are not read.
                        if (enqueuedItems.Count >= count) break;
                        var queueLength = api.EnqueuedCount(q.Name);
                        // A queue shorter than or equal to the remaining offset contributes
                        // nothing, and its length is taken off the offset.
                        if (enqueuedSkip >= queueLength)
                        {
                            enqueuedSkip -= (int)queueLength;
                            continue;
                        }
                        // Asks only for the slots still free in the page, starting inside this
                        // queue at the remaining offset.
                        enqueuedItems.AddRange(api.EnqueuedJobs(q.Name, enqueuedSkip, count - enqueuedItems.Count)
                            .Select(kv => new HangfireJobItem
                            {
                                Id = kv.Key,
                                State = state,
                                JobName = DescribeJob(kv.Value.Job, kv.Value.LoadException),
                                InState = kv.Value.InEnqueuedState,
                                At = ToVietnamTime(kv.Value.EnqueuedAt),
                                Queue = q.Name
                            }));
                        // Only the first queue read is offset. Later queues are read from their
                        // start.
                        enqueuedSkip = 0;
                    }
                    page.Items = enqueuedItems;
                    break;
                case "Failed":
                    page.Total = api.FailedCount();
                    page.Items = api.FailedJobs(from, count)
                        .Select(kv => new HangfireJobItem
                        {
                            Id = kv.Key,
                            State = state,
                            JobName = DescribeJob(kv.Value.Job, kv.Value.LoadException),
                            InState = kv.Value.InFailedState,
                            At = ToVietnamTime(kv.Value.FailedAt),
                            Reason = kv.Value.Reason,
                            ExceptionType = kv.Value.ExceptionType,
                            ExceptionMessage = kv.Value.ExceptionMessage
                        }).ToList();
                    break;
                case "Deleted":
                    page.Total = api.DeletedListCount();
                    page.Items = api.DeletedJobs(from, count)
                        .Select(kv => new HangfireJobItem
                        {
                            Id = kv.Key,
                            State = state,
                            JobName = DescribeJob(kv.Value.Job, kv.Value.LoadException),
                            InState = kv.Value.InDeletedState,
                            At = ToVietnamTime(kv.Value.DeletedAt)
                        }).ToList();
                    break;
                // Reached for "Succeeded", which is also where unknown states end up after
                // normalization.
                default:
                    page.Total = api.SucceededListCount();
                    page.Items = api.SucceededJobs(from, count)
                        .Select(kv => new HangfireJobItem
                        {
                            Id = kv.Key,
                            State = state,
                            JobName = DescribeJob(kv.Value.Job, kv.Value.LoadException),
                            InState = kv.Value.InSucceededState,
                            At = ToVietnamTime(kv.Value.SucceededAt),
                            DurationMs = kv.Value.TotalDuration
                        }).ToList();
                    break;
            }

            return page;
        }

        /// <summary>
        /// Returns null for a blank id or an unknown job, so the caller has to handle a missing
        /// result rather than an error.
        /// </summary>
        public HangfireJobDetailItem GetJobDetail(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId)) return null;

            var details = _storage.GetMonitoringApi().JobDetails(jobId);
            if (details == null) return null;

            var item = new HangfireJobDetailItem
            {
                Id = jobId,
                JobName = DescribeJob(details.Job, details.LoadException),
                CreatedAt = ToVietnamTime(details.CreatedAt),
                Properties = details.Properties?.ToDictionary(p => p.Key, p => p.Value ?? "")
                             ?? new Dictionary<string, string>()
            };

            // Arguments are shown as text: ToString when it yields a value, otherwise the type
            // name, and "null" for a null argument.
            if (details.Job?.Args != null)
                item.Args = details.Job.Args.Select(a => a?.ToString() ?? a?.GetType().Name ?? "null").ToList();

            // A missing history becomes an empty list, and null values inside each state's data
            // become "".
            item.History = (details.History ?? new List<StateHistoryDto>()).Select(h => new HangfireJobStateItem
            {
                StateName = h.StateName,
                Reason = h.Reason,
                CreatedAt = ToVietnamTime(h.CreatedAt),
                Data = h.Data?.ToDictionary(d => d.Key, d => d.Value ?? "") ?? new Dictionary<string, string>()
            }).ToList();

            return item;
        }

        /// <summary>
        /// Hangfire's Requeue returns false when the state change could not be applied, which is
        /// reported here as BadRequest.
        /// </summary>
        public BaseResult RequeueJob(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
                return new BaseResult { Result = Result.BadRequest, Message = "Thiếu Id job." };

            var ok = _backgroundJobClient.Requeue(jobId);
            if (!ok) return new BaseResult { Result = Result.BadRequest, Message = $"Không đưa được job {jobId} vào hàng đợi (job không tồn tại hoặc đã hết hạn lưu)." };
            return new BaseResult { Message = $"Đã đưa job {jobId} trở lại hàng đợi." };
        }

        /// <summary>
        /// Delete moves the job to the Deleted state, where it still shows in GetJobs under
        /// "Deleted". A false result is reported as BadRequest.
        /// </summary>
        public BaseResult DeleteJob(string jobId)
        {
            if (string.IsNullOrWhiteSpace(jobId))
                return new BaseResult { Result = Result.BadRequest, Message = "Thiếu Id job." };

            var ok = _backgroundJobClient.Delete(jobId);
            if (!ok) return new BaseResult { Result = Result.BadRequest, Message = $"Không xoá được job {jobId} (job không tồn tại hoặc đã hết hạn lưu)." };
            return new BaseResult { Message = $"Đã xoá job {jobId}." };
        }

        /// <summary>
        /// Builds a short label as type name dot method name, for example "Foo.Bar" for method Bar
        /// on type Foo. When the job could not be loaded it shows the load error instead, and a
        /// fixed placeholder otherwise.
        /// </summary>
        private static string DescribeJob(Job job, Exception loadException)
        {
            if (job != null) return $"{job.Type.Name}.{job.Method.Name}";
            if (loadException != null) return "(không nạp được: " + loadException.Message + ")";
            return "(không xác định)";
        }

        /// <summary>
        /// Hangfire lưu thời gian ở UTC bỏ loại Kind — phải gắn Utc rồi chuyển sang giờ Việt Nam.
        /// </summary>
        private static DateTimeOffset? ToVietnamTime(DateTime? utc)
        {
            // Null passes through, so optional times such as LastExecution stay empty.
            if (utc == null) return null;
            // Whatever Kind came in, the value is read as UTC. For example 02:30 becomes
            // 02:30+00:00 and then 09:30+07:00 after conversion.
            var unspecified = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTime(new DateTimeOffset(unspecified), VietnamTimeZone);
        }
    }
}

using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Ghi dấu vết thay đổi cho các đối tượng KPI, để mọi lệnh ghi đều để lại
    /// dấu vết đồng nhất: ai đổi, đổi lúc nào, giá trị cũ và giá trị mới.
    ///
    /// QUY ƯỚC THIẾT KẾ: việc ghi dấu vết KHÔNG bao giờ được làm hỏng nghiệp vụ chính. Nếu
    /// ghi dấu vết lỗi, bỏ qua và ghi nhật ký hệ thống. Đây là chủ ý, không phải sơ suất:
    /// dấu vết là lớp phụ trợ, không được chặn lệnh ghi chính.
    /// </summary>
    public class KpiAuditService : IKpiAuditService
    {
        //Cấu hình JSON bỏ qua tham chiếu vòng. Các entity KPI có thể tham chiếu ngược vào nhau
        //tùy nội dung; nếu không bỏ qua tham chiếu vòng, JsonConvert sẽ ném lỗi vì vòng lặp
        //vô hạn và làm hỏng dấu vết.
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly IRepository<KpiAuditLog> _repository;
        private readonly ILogger<KpiAuditService> _logger;

        public KpiAuditService(
            IRepository<KpiAuditLog> repository,
            ILogger<KpiAuditService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Writes one audit row per call. A null old or new value is stored as null JSON rather
        /// than the text "null", and a null user name is stored as an empty string.
        /// </summary>
        public async Task WriteAsync(
            string action,
            string entityType,
            string entityId,
            object oldValue,
            object newValue,
            CurrentUser actor,
            string note = null)
        {
            // The try block covers serialization as well as the insert, so a value that cannot be
            // turned into JSON is logged like a failed write instead of reaching the caller.
            try
            {
                // One timestamp is read once and reused for the changed, created and updated
                // times, so all three are identical on a new audit row.
                var now = DateTimeOffset.Now;
                var log = new KpiAuditLog
                {
                    Action = action,
                    EntityType = entityType,
                    EntityId = entityId,
                    OldValueJson = oldValue == null ? null : JsonConvert.SerializeObject(oldValue, SerializerSettings),
                    NewValueJson = newValue == null ? null : JsonConvert.SerializeObject(newValue, SerializerSettings),
                    ChangedById = actor.UserId,
                    ChangedByUserName = actor.UserName ?? string.Empty,
                    ChangedTime = now,
                    Note = note,
                    CreatedTime = now,
                    CreatedBy = actor.UserId,
                    CreatedByUserName = actor.UserName ?? string.Empty,
                    UpdatedTime = now,
                    UpdatedBy = actor.UserId,
                    UpdatedByUserName = actor.UserName ?? string.Empty
                };

                // The insert is awaited inside the try so that a database failure is caught here
                // and the main operation still completes.
                await _repository.InsertAsync(log);
            }
            catch (Exception ex)
            {
                //Không ném lỗi ra ngoài. Dấu vết là phụ trợ, không được làm hỏng lệnh ghi chính.
                _logger.LogError(ex,
                    "Không ghi được dấu vết KPI {Action} cho {EntityType}#{EntityId} của người dùng {UserId}",
                    action, entityType, entityId, actor.UserId);
            }
        }
    }
}

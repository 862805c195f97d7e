/*
 * Records the outcome of a single pipeline run and reads stored runs back. Append first normalizes
 * the topic codes and checks the scores and TriggeredBy, and it returns every validation error
 * before anything is written. It then stores the lists and totals as JSON columns and inserts the
 * run row and an audit row in one transaction. Recent and GetById read rows without tracking and
 * pass them through ToItem, which turns the JSON back into lists and dictionaries.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Nhật ký kết quả từng lượt chạy pipeline.
    /// TopicCodes và Scores là 2 mảng song song (cùng thứ tự/độ dài, index khớp) — AvgScore tính từ Scores.
    /// </summary>
    public class ContentRunLogService : IContentRunLogService
    {
        private const int RecentLimitMin = 1;
        private const int RecentLimitMax = 100;
        private const int TriggeredByMaxLength = 100;

        private readonly IRepository<ContentRunLog> _runLogRepo;
        private readonly IRepository<ContentAuditLog> _auditRepo;

        public ContentRunLogService(IRepository<ContentRunLog> runLogRepo, IRepository<ContentAuditLog> auditRepo)
        {
            _runLogRepo = runLogRepo;
            _auditRepo = auditRepo;
        }

        public async Task<ContentStoreResult<ContentRunLogItem>> Append(ContentRunLogModel model, ContentActor actor)
        {
            // A null actor is replaced with an empty one so that Stamp and the audit factory
            // always receive an object.
            actor ??= new ContentActor();
            if (model == null)
                return ContentStoreResult<ContentRunLogItem>.Fail(ContentStoreErrorCodes.ValidationError, "Thiếu payload nhật ký lượt chạy");

            var v = new ContentStoreValidationResult();

            // Each code is trimmed and upper-cased, and blank or null entries are dropped, so ["
            // w2-01", null, ""] becomes ["W2-01"]. Dropped entries shorten this list, while Scores
            // keeps its full length.
            var codes = (model.TopicCodes ?? new List<string>())
                .Select(c => (c ?? string.Empty).Trim().ToUpperInvariant())
                .Where(c => c.Length > 0)
                .ToList();
            // Each malformed code adds its own error, so one response lists all of them.
            foreach (var bad in codes.Where(c => !ContentTopicCode.IsValid(c)))
                v.AddError(ContentStoreErrorCodes.ValidationError, "FORMAT", "TopicCodes", $"Mã đề \"{bad}\" sai định dạng (cần dạng W2-01)");

            var scores = (model.Scores ?? new List<int>()).ToList();
            // Scores of 0 and 100 are accepted, and every value outside that range is reported
            // separately.
            foreach (var s in scores.Where(s => s < 0 || s > 100))
                v.AddError(ContentStoreErrorCodes.ValidationError, "RANGE", "Scores", $"Điểm {s} nằm ngoài khoảng 0..100");

            // The length is measured after trimming, which matches the trimmed value that is
            // stored.
            if (model.TriggeredBy != null && model.TriggeredBy.Trim().Length > TriggeredByMaxLength)
                v.AddError(ContentStoreErrorCodes.ValidationError, "MAX_LENGTH", "TriggeredBy", $"TriggeredBy dài quá {TriggeredByMaxLength} ký tự");

            if (!v.IsValid)
                return ContentStoreResult<ContentRunLogItem>.FromValidation(v);

            var warnings = new List<string>();
            // A count mismatch only produces a warning, and only when both lists are non-empty.
            // With 3 codes and 2 scores the run is still saved and the caller receives the
            // warning.
            if (codes.Count > 0 && scores.Count > 0 && codes.Count != scores.Count)
                warnings.Add($"Có {codes.Count} mã đề nhưng {scores.Count} điểm — không ghép được điểm với bài");

            var now = DateTimeOffset.UtcNow;
            var runDate = model.RunDate ?? now.ToOffset(TimeSpan.FromHours(7)).Date;
            var entity = new ContentRunLog
            {
                RunDate = runDate.Date,
                StartedAt = model.StartedAt,
                FinishedAt = model.FinishedAt,
                TopicCodesJson = ContentStoreJson.Serialize(codes),
                ScoresJson = ContentStoreJson.Serialize(scores),
                AvgScore = scores.Count > 0 ? Math.Round(scores.Average(s => (decimal)s), 2) : null,
                PlaceholdersTotalJson = ContentStoreJson.Serialize(model.PlaceholdersTotal),
                ImagesTotalJson = ContentStoreJson.Serialize(model.ImagesTotal),
                Notes = model.Notes,
                TriggeredBy = model.TriggeredBy?.Trim()
            };
            // The same now value is used for the entity stamp and for the audit entry, so their
            // timestamps match.
            entity.Stamp(actor, now);

            // Both inserts are either committed together or rolled back together.
            using var tx = _runLogRepo.BeginTransaction();
            try
            {
                await _runLogRepo.InsertAsync(entity);
                // The audit payload holds the run date, the normalized codes and the average.
                // entity.Id is read after the insert.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "append_run_log", nameof(ContentRunLog), entity.Id,
                    ContentStoreJson.Serialize(new { entity.RunDate, codes, entity.AvgScore }), now));
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                // The exception is rethrown after the rollback, so the caller sees the failure
                // rather than a result.
                throw;
            }
            // Warnings are returned alongside the saved item and do not block it.
            return ContentStoreResult<ContentRunLogItem>.Ok(ToItem(entity), warnings);
        }

        public async Task<List<ContentRunLogItem>> Recent(int limit)
        {
            // A limit of zero or below falls back to 20, and any other value is clamped to 1..100,
            // so 500 becomes 100.
            var take = Math.Clamp(limit <= 0 ? 20 : limit, RecentLimitMin, RecentLimitMax);
            // Results are ordered newest run date first, and Id orders runs that share a date.
            var items = await _runLogRepo.Query().AsNoTracking()
                .OrderByDescending(r => r.RunDate).ThenByDescending(r => r.Id)
                .Take(take).ToListAsync();
            return items.Select(ToItem).ToList();
        }

        public async Task<ContentRunLogItem> GetById(int id)
        {
            var entity = await _runLogRepo.Query().AsNoTracking().FirstOrDefaultAsync(r => r.Id == id);
            // Returns null when no row has this id.
            return entity == null ? null : ToItem(entity);
        }

        /// <summary>
        /// Scores falls back to an empty list, but the two totals dictionaries keep whatever
        /// Deserialize returns.
        /// </summary>
        private static ContentRunLogItem ToItem(ContentRunLog entity) => new ContentRunLogItem
        {
            Id = entity.Id,
            RunDate = entity.RunDate,
            StartedAt = entity.StartedAt,
            FinishedAt = entity.FinishedAt,
            TopicCodes = ContentStoreJson.DeserializeStringList(entity.TopicCodesJson),
            Scores = ContentStoreJson.Deserialize<List<int>>(entity.ScoresJson) ?? new List<int>(),
            AvgScore = entity.AvgScore,
            PlaceholdersTotal = ContentStoreJson.Deserialize<Dictionary<string, int>>(entity.PlaceholdersTotalJson),
            ImagesTotal = ContentStoreJson.Deserialize<Dictionary<string, int>>(entity.ImagesTotalJson),
            Notes = entity.Notes,
            TriggeredBy = entity.TriggeredBy,
            CreatedTime = entity.CreatedTime
        };
    }
}

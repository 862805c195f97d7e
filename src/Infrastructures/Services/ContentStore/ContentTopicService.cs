/*
 * Manages content topics: it searches and lists them, bulk-creates them, and changes their status.
 * Search and List build no-tracking queries over topics with their linked article and map the rows
 * to items. Create validates a batch, rejects duplicates found in the payload or in the store, and
 * inserts the rest together with one audit entry in a transaction. After that commit it compares
 * the new titles with the stored ones by trigram Dice similarity and returns any matches as
 * warnings. UpdateStatus enforces the article-link rules for the Drafted status and saves the
 * topic with an audit entry in the same way.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public class ContentTopicService : IContentTopicService
{
    private const int ListLimitMin = 1;
    private const int ListLimitMax = 100;
    /// <summary>
    /// Dice score at or above which a new title is reported as close to a stored one, e.g. 0.85
    /// means at least 85% trigram overlap.
    /// </summary>
    private const double SimilarTitleThreshold = 0.85;

    private static readonly Regex CategoryL2Regex =
        new Regex("^[A-F][0-9]$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly IRepository<ContentTopic> _topicRepo;
    private readonly IRepository<ContentArticle> _articleRepo;
    private readonly IRepository<ContentAuditLog> _auditRepo;

    public ContentTopicService(IRepository<ContentTopic> topicRepo,
                               IRepository<ContentArticle> articleRepo,
                               IRepository<ContentAuditLog> auditRepo)
    {
        _topicRepo = topicRepo;
        _articleRepo = articleRepo;
        _auditRepo = auditRepo;
    }

    public async Task<SmartTableResult<ContentTopicItem>> Search(SmartTableParam param)
    {
        var query = _topicRepo.Query()
            .Include(t => t.Article)
            .AsNoTracking();

        // With no predicate object every filter is skipped; each filter below applies only when
        // its dynamic member is non-null, and the filters combine with AND.
        if (param?.Search?.PredicateObject != null)
        {
            dynamic search = param.Search.PredicateObject;

            if (search.Keyword != null)
            {
                // Keyword matches case-insensitively as a substring of either TopicCode or Title;
                // a blank or whitespace keyword adds no filter.
                var keyword = (((string)search.Keyword) ?? string.Empty).Trim().ToLower();
                if (keyword.Length > 0)
                {
                    query = query.Where(t => t.TopicCode.ToLower().Contains(keyword)
                                             || t.Title.ToLower().Contains(keyword));
                }
            }

            if (search.Status != null)
            {
                // Assigning the dynamic value to a typed local converts it at runtime, so an
                // incompatible value throws here.
                ContentTopicStatus status = search.Status;
                query = query.Where(t => t.Status == status);
            }

            if (search.CategoryL2 != null)
            {
                string categoryL2 = (((string)search.CategoryL2) ?? string.Empty).Trim().ToUpper();
                if (categoryL2.Length > 0)
                {
                    query = query.Where(t => t.CategoryL2 == categoryL2);
                }
            }

            if (search.WeekNo != null)
            {
                int weekNo = search.WeekNo;
                query = query.Where(t => t.WeekNo == weekNo);
            }

            if (search.PageType != null)
            {
                ContentPageType pageType = search.PageType;
                query = query.Where(t => t.PageType == pageType);
            }
        }

        // A null param only reaches this point after the filter block was skipped; a missing sort
        // defaults to SortOrder ascending and is written back onto the caller's param object.
        param ??= new SmartTableParam();
        if (param.Sort == null || string.IsNullOrWhiteSpace(param.Sort.Predicate))
        {
            param.Sort = new Sort { Predicate = "SortOrder", Reverse = false };
        }

        return await query.ToSmartTableResultAsync(param, t => t.ToItem());
    }

    public async Task<List<ContentTopicItem>> List(ContentTopicListRequest request)
    {
        request ??= new ContentTopicListRequest();
        // Out-of-range limits are clamped rather than rejected: 0 becomes 1 and 500 becomes 100.
        var limit = Math.Clamp(request.Limit, ListLimitMin, ListLimitMax);

        var query = _topicRepo.Query()
            .Include(t => t.Article)
            .AsNoTracking();

        // With no requested status, only Unused topics are returned.
        var status = request.Status ?? ContentTopicStatus.Unused;
        query = query.Where(t => t.Status == status);

        if (request.WeekNo.HasValue)
        {
            var weekNo = request.WeekNo.Value;
            query = query.Where(t => t.WeekNo == weekNo);
        }

        // Blank entries are dropped and the rest are trimmed, upper-cased and de-duplicated, so "
        // b2" and "B2" both exclude "B2".
        var exclude = (request.ExcludeL2 ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim().ToUpper())
            .Distinct()
            .ToList();

        if (exclude.Count > 0)
        {
            query = query.Where(t => !exclude.Contains(t.CategoryL2.ToUpper()));
        }

        // TopicCode breaks ties in SortOrder, which keeps the order and the Take cut-off stable.
        var topics = await query.OrderBy(t => t.SortOrder).ThenBy(t => t.TopicCode)
            .Take(limit)
            .ToListAsync();

        return topics.Select(t => t.ToItem()).ToList();
    }

    public async Task<ContentStoreResult<ContentTopicCreateResultModel>> Create(List<ContentTopicModel> topics, ContentActor actor)
    {
        // A missing actor is replaced with an empty one so that stamping and auditing never see
        // null.
        actor ??= new ContentActor();
        if (topics == null || topics.Count == 0)
        {
            return ContentStoreResult<ContentTopicCreateResultModel>.Fail("VALIDATION_ERROR", "Danh sách đề bài trống");
        }

        var result = new ContentTopicCreateResultModel();
        var seenInPayload = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<(ContentTopicModel Model, string Code, string CategoryL2)>();

        foreach (var model in topics)
        {
            var rawCode = model?.TopicCode ?? string.Empty;
            var code = rawCode.Trim();
            // Computed before the null check, so a null model is still rejected with an empty code
            // instead of throwing.
            var categoryL2 = (model?.CategoryL2 ?? string.Empty).Trim().ToUpperInvariant();
            var reasons = new List<string>();

            if (model == null)
            {
                result.Rejected.Add(new ContentTopicRejectedModel { TopicCode = rawCode, Reason = "Dòng rỗng" });
                continue;
            }

            // All field errors for a row are collected and joined with "; ", giving one rejection
            // per row.
            if (!ContentTopicCode.IsValid(code)) reasons.Add("TopicCode sai định dạng (cần dạng W2-03)");
            if (string.IsNullOrWhiteSpace(model.Title)) reasons.Add("Thiếu Title");
            if (!CategoryL2Regex.IsMatch(categoryL2)) reasons.Add("CategoryL2 sai định dạng (cần dạng A2, B2, F1)");
            if (!model.PageType.HasValue) reasons.Add("Thiếu PageType");

            if (reasons.Count > 0)
            {
                result.Rejected.Add(new ContentTopicRejectedModel
                {
                    TopicCode = code,
                    Reason = string.Join("; ", reasons)
                });
                continue;
            }

            // Runs only for rows that already passed validation; the first occurrence of a code
            // wins, compared ignoring case, so "W2-03" and "w2-03" clash.
            if (!seenInPayload.Add(code))
            {
                result.Rejected.Add(new ContentTopicRejectedModel { TopicCode = code, Reason = "Trùng mã trong payload" });
                continue;
            }

            candidates.Add((model, code, categoryL2));
        }

        if (candidates.Count == 0)
        {
            return ContentStoreResult<ContentTopicCreateResultModel>.Ok(result);
        }

        var codes = candidates.Select(c => c.Code).ToList();
        // One query fetches every candidate code that is already stored; the set then checks
        // candidates without regard to case.
        var existingCodes = new HashSet<string>(
            await _topicRepo.Query().Where(t => codes.Contains(t.TopicCode)).Select(t => t.TopicCode).ToListAsync(),
            StringComparer.OrdinalIgnoreCase);

        // Yields 0 when no topics exist, so automatic ordering then starts at 1.
        var maxSortOrder = await _topicRepo.Query().OrderByDescending(t => t.SortOrder)
            .Select(t => t.SortOrder).FirstOrDefaultAsync();

        var now = DateTimeOffset.UtcNow;
        var entities = new List<ContentTopic>();
        var offset = 0;
        foreach (var (model, code, categoryL2) in candidates)
        {
            if (existingCodes.Contains(code))
            {
                result.Rejected.Add(new ContentTopicRejectedModel { TopicCode = code, Reason = "Đã tồn tại" });
                continue;
            }

            // Offset counts every inserted entity, including those with an explicit SortOrder.
            // With max 40 and three new rows where only the first gives SortOrder 5, the rows get
            // 5, 42 and 43.
            offset++;
            var entity = new ContentTopic
            {
                TopicCode = code,
                WeekNo = model.WeekNo ?? ContentTopicCode.ParseWeek(code).GetValueOrDefault(),
                CategoryL1 = categoryL2.Substring(0, 1),
                CategoryL2 = categoryL2,
                Title = model.Title!.Trim(),
                PageType = model.PageType!.Value,
                Status = ContentTopicStatus.Unused,
                SortOrder = model.SortOrder ?? maxSortOrder + offset,
                Notes = model.Notes
            };
            entity.Stamp(actor, now);
            entities.Add(entity);
        }

        if (entities.Count == 0)
        {
            return ContentStoreResult<ContentTopicCreateResultModel>.Ok(result);
        }

        // The topic inserts and the audit entry commit or roll back together; after a rollback the
        // exception is rethrown to the caller.
        using var tx = _topicRepo.BeginTransaction();
        try
        {
            await _topicRepo.InsertAsync(entities);

            await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                actor, "create_topics", "ContentTopic", null,
                ContentStoreJson.Serialize(entities.Select(e => e.TopicCode).ToList()), now));

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        // Created is filled only after the commit, so a failed save never reports rows as created.
        result.Created.AddRange(entities.Select(e => e.ToItem()));

        // Similarity checks run after the commit, so a near-duplicate title only produces a
        // warning and never blocks the insert.
        var warns = await SimilarTitleWarnings(entities);
        return ContentStoreResult<ContentTopicCreateResultModel>.Ok(result, warns);
    }

    /// <summary>
    /// Warning cảnh báo trùng lặp + gợi ý tiêu đề tương tự.
    /// Dùng thuật toán Sørensen–Dice trên 3-gram của tiêu đề đã chuẩn hoá.
    /// </summary>
    private async Task<List<string>> SimilarTitleWarnings(List<ContentTopic> created)
    {
        var warnings = new List<string>();

        // The new rows are excluded by Id, so each new title is compared only with topics that
        // existed before this batch and not with itself or with other rows in the batch.
        var newIds = created.Select(t => t.Id).ToHashSet();
        var existing = await _topicRepo.Query().Where(t => !newIds.Contains(t.Id))
            .Select(t => new { t.TopicCode, t.Title }).ToListAsync();

        // Titles that normalize to nothing have no trigrams and are left out, because a score
        // against them would always be 0.
        var existingGrams = existing
            .Select(t => new { t.TopicCode, t.Title, Grams = Trigrams(t.Title) })
            .Where(t => t.Grams.Count > 0)
            .ToList();

        foreach (var topic in created)
        {
            var gramsNew = Trigrams(topic.Title);
            if (gramsNew.Count == 0)
            {
                continue;
            }

            foreach (var exist in existingGrams)
            {
                var similarity = DiceCoefficient(gramsNew, exist.Grams);
                if (similarity >= SimilarTitleThreshold)
                {
                    warnings.Add($"Đề {topic.TopicCode} có tiêu đề trùng {similarity:P0} với {exist.TopicCode} \"{exist.Title}\" — kiểm tra kẻo viết lại bài đã có");
                }
            }
        }

        return warnings;
    }

    /// <summary>
    /// The grams form a set, so repeated trigrams count once. A normalized title shorter than three
    /// characters becomes a single gram of its own, e.g. "ab" gives {"ab"}.
    /// </summary>
    private static HashSet<string> Trigrams(string title)
    {
        var normalized = ContentStoreText.NormalizeForKeyword(title);
        var grams = new HashSet<string>(StringComparer.Ordinal);

        if (normalized.Length < 3)
        {
            if (normalized.Length > 0)
            {
                grams.Add(normalized);
            }

            return grams;
        }

        for (var i = 0; i + 3 <= normalized.Length; i++)
        {
            grams.Add(normalized.Substring(i, 3));
        }

        return grams;
    }

    private static double DiceCoefficient(HashSet<string> a, HashSet<string> b)
    {
        if (a.Count == 0 || b.Count == 0)
        {
            return 0;
        }

        // Example: {abc,bcd} against {abc,bce,cde} share one gram, so the score is 2·1/(2+3) =
        // 0.4, below the threshold.
        var intersection = a.Count(g => b.Contains(g));
        return 2d * intersection / (a.Count + b.Count);
    }

    public async Task<ContentStoreResult<ContentTopicItem>> UpdateStatus(ContentTopicStatusModel model, ContentActor actor)
    {
        actor ??= new ContentActor();
        if (model == null || string.IsNullOrWhiteSpace(model.TopicCode))
        {
            return ContentStoreResult<ContentTopicItem>.Fail("VALIDATION_ERROR", "Thiếu mã đề bài");
        }

        if (!model.Status.HasValue)
        {
            return ContentStoreResult<ContentTopicItem>.Fail("VALIDATION_ERROR", "Thiếu trạng thái đích");
        }

        var code = model.TopicCode.Trim();
        var topic = await _topicRepo.Query().FirstOrDefaultAsync(t => t.TopicCode == code);
        if (topic == null)
        {
            return ContentStoreResult<ContentTopicItem>.Fail("TOPIC_NOT_FOUND", $"Không tìm thấy đề {code}");
        }

        var status = model.Status.Value;
        // When the model gives no ArticleId, the link already on the topic is used, so an already
        // linked topic can move to Drafted without resending the id.
        var articleId = model.ArticleId ?? topic.ArticleId;

        // Drafted needs an article that exists. Any other target status rejects an explicit
        // ArticleId and leaves the topic's existing link unchanged.
        if (status == ContentTopicStatus.Drafted)
        {
            if (!articleId.HasValue)
            {
                return ContentStoreResult<ContentTopicItem>.Fail("VALIDATION_ERROR",
                    "Đề chuyển sang \"Đã nháp\" phải kèm ArticleId của bài nháp");
            }

            var articleExists = await _articleRepo.Query().AnyAsync(a => a.Id == articleId.Value);
            if (!articleExists)
            {
                return ContentStoreResult<ContentTopicItem>.Fail("ARTICLE_NOT_FOUND",
                    $"Không có bài #{articleId.Value} để gắn vào đề {code}");
            }
        }
        else if (model.ArticleId.HasValue)
        {
            return ContentStoreResult<ContentTopicItem>.Fail("VALIDATION_ERROR",
                $"ArticleId chỉ đi kèm trạng thái \"Đã nháp\", không đi với \"{status.GetDescription()}\"");
        }

        // The previous status is captured before it is overwritten so the audit entry can record
        // the transition.
        var from = topic.Status;
        var now = DateTimeOffset.UtcNow;

        topic.Status = status;
        if (status == ContentTopicStatus.Drafted)
        {
            topic.ArticleId = articleId;
            // Set only the first time the topic is drafted; the timestamp is shifted to a fixed +7
            // hour offset and then truncated to its calendar date.
            topic.DraftedAt ??= now.ToOffset(TimeSpan.FromHours(7)).Date;
        }

        // A null Notes keeps the current notes, while an empty string clears them.
        if (model.Notes != null)
        {
            topic.Notes = model.Notes.Trim();
        }

        topic.UpdatedBy = actor.UserId;
        topic.UpdatedByUserName = actor.UserName ?? string.Empty;
        topic.UpdatedTime = now;

        // The topic update and its audit entry commit or roll back together, and the exception is
        // rethrown after rollback.
        using var tx = _topicRepo.BeginTransaction();
        try
        {
            await _topicRepo.UpdateAsync(topic);

            await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                actor, "update_topic_status", "ContentTopic", topic.Id,
                ContentStoreJson.Serialize(new { topic.TopicCode, From = from.ToString(), To = status.ToString(), topic.ArticleId }),
                now));

            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }

        return ContentStoreResult<ContentTopicItem>.Ok(topic.ToItem());
    }
}

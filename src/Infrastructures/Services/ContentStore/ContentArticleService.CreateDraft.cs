/*
 * Creates the first draft of an article for a content topic. It runs a fixed sequence of checks,
 * each returning a coded failure on the first problem: payload size, form rules, topic lookup,
 * existing article, topic status, slug uniqueness, content gate, self-score, and image spec.
 * Non-blocking findings are collected as warnings. It then writes the article, its images, version
 * 1, the topic update and an audit entry in one transaction, and turns unique-index collisions
 * from concurrent requests into the same coded failures.
 */
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public partial class ContentArticleService : IContentArticleService
{
    /// <summary>
    /// Returns Ok with warning strings on success. Every rejected input returns Fail or
    /// FromValidation, so only unexpected persistence errors escape as exceptions.
    /// </summary>
    public async Task<ContentStoreResult<ContentArticleCreateResultModel>> CreateDraft(
        ContentArticleModel model, ContentActor? actor = null)
    {
        // A missing actor becomes an empty ContentActor, so the later Stamp, audit and UpdatedBy
        // steps always receive an object.
        actor = actor ?? new ContentActor();
        if (model == null)
        {
            return Fail("VALIDATION_ERROR", "Thiếu payload tạo bài");
        }

        // Normalization happens before the size check, so the length limit and every later
        // validator see the normalized text.
        model = NormalizeUnicode(model);

        // A null body skips this check. A body of exactly BodyMarkdownMaxChars characters passes,
        // because the comparison is strictly greater-than.
        if (model.BodyMarkdown != null && model.BodyMarkdown.Length > ContentStoreErrorCodes.BodyMarkdownMaxChars)
        {
            return Fail("PAYLOAD_TOO_LARGE",
                $"Thân bài {model.BodyMarkdown.Length:N0} ký tự, vượt giới hạn {ContentStoreErrorCodes.BodyMarkdownMaxChars:N0}",
                new Dictionary<string, object>
                {
                    ["BodyMarkdownLength"] = model.BodyMarkdown.Length,
                    ["BodyMarkdownMaxChars"] = ContentStoreErrorCodes.BodyMarkdownMaxChars,
                });
        }

        var form = ValidateForm(model);
        if (!form.IsValid)
        {
            return ContentStoreResult<ContentArticleCreateResultModel>.FromValidation(
                form, "VALIDATION_ERROR", "Payload không hợp lệ");
        }

        // The topic code is trimmed for every lookup and for the collision handling below. The
        // slug is used exactly as given.
        var code = model.TopicCode.Trim();
        var slug = model.Slug;

        var topic = await _topicRepo.Query()
            .FirstOrDefaultAsync(t => t.TopicCode == code);
        if (topic == null)
        {
            return Fail("TOPIC_NOT_FOUND", $"Không tìm thấy đề {code}");
        }

        // Only the Id is projected, because the check needs existence and the Id for the error
        // details.
        var existingId = await _articleRepo.Query()
            .Where(a => a.TopicCode == code)
            .Select(a => new { a.Id })
            .FirstOrDefaultAsync();
        // The error reports the existing article's Id when one is found. Otherwise the second
        // clause must have matched, which guarantees topic.ArticleId has a value for the
        // null-forgiving access.
        if (existingId != null
            || (topic.Status == ContentTopicStatus.DRAFTED && topic.ArticleId != null))
        {
            return Fail("ALREADY_EXISTS",
                $"Đề {code} đã có bài #{(existingId?.Id ?? topic.ArticleId!.Value)}",
                new Dictionary<string, object>
                {
                    ["ArticleId"] = existingId?.Id ?? topic.ArticleId!.Value,
                });
        }

        // This runs after the duplicate check, so a published topic that already has an article
        // reports ALREADY_EXISTS rather than TOPIC_NOT_QUEUED.
        if (topic.Status is ContentTopicStatus.PUBLISHED or ContentTopicStatus.DEPRECATED)
        {
            return Fail("TOPIC_NOT_QUEUED",
                $"Đề {code} đang ở trạng thái \"{topic.Status.GetDescription()}\", không nhận bản nháp",
                new Dictionary<string, object> { ["TopicStatus"] = topic.Status.ToString() });
        }

        if (await IsSlugTaken(slug))
        {
            return Fail("SLUG_TAKEN", $"Slug \"{slug}\" đã được dùng",
                new Dictionary<string, object> { ["Suggestion"] = await SuggestSlug(slug) });
        }

        // Warnings from the gate, score, image and placeholder checks are gathered here and never
        // block creation.
        var warnings = new List<ContentStoreIssue>();

        var gate = _gate.Check(new ContentGateInput
        {
            Title = model.Title,
            AltTitles = model.AltTitles,
            MetaDescription = model.MetaDescription,
            Cta = model.Cta,
            BodyMarkdown = model.BodyMarkdown,
            Faq = model.Faq,
            BriefTexts = ContentStoreJson.FlattenStrings(model.Brief),
            MaskPlaceholders = true,
        });
        if (!gate.IsValid)
        {
            return ContentStoreResult<ContentArticleCreateResultModel>.FromValidation(
                gate, "CONTENT_GATE_FAILED", "Vi phạm cổng chặn nội dung");
        }
        warnings.AddRange(gate.Warnings);

        // Besides pass/fail, the score result can carry a ForcedStatus and ForcedReason that
        // override the default article status below.
        var score = _scoreValidator.Validate(model.SelfScore);
        if (!score.IsValid)
        {
            return ContentStoreResult<ContentArticleCreateResultModel>.FromValidation(
                score, "SCORE_INCONSISTENT", "Phiếu tự chấm không nhất quán");
        }
        warnings.AddRange(score.Warnings);

        // The H2 heading slugs from the body are passed along, so image rules can be checked
        // against the article's actual sections.
        var headings = _renderer.GetH2Headings(model.BodyMarkdown);
        var images = _imageValidator.Validate(new ImageSpecInput
        {
            Images = model.Images,
            PageType = topic.PageType,
            H2Slugs = headings.Select(h => h.Slug).ToList(),
        });
        if (!images.IsValid)
        {
            return ContentStoreResult<ContentArticleCreateResultModel>.FromValidation(
                images, "IMAGE_SPEC_INVALID", "Bộ ảnh vi phạm quy tắc");
        }
        warnings.AddRange(images.Warnings);

        // Leftover placeholders in the body only add a warning, with the count passed to the
        // warning builder.
        var placeholders = ContentLegacyPlaceholder.Dem(model.BodyMarkdown);
        if (placeholders > 0)
        {
            warnings.Add(ChoTrongConSot(placeholders));
        }

        var imageCounts = CountImages(model.Images);

        var now = DateTimeOffset.UtcNow;
        // Without a forced status from the score validator, the article starts as DRAFT.
        var forcedStatus = score.ForcedStatus ?? ContentArticleStatus.DRAFT;
        var article = new ContentArticle
        {
            TopicId = topic.Id,
            TopicCode = topic.TopicCode,
            CategoryL2 = topic.CategoryL2,
            PageType = topic.PageType,
            Slug = slug,
            Title = model.Title.Trim(),
            AltTitlesJson = model.AltTitles.Serialize(),
            MetaDescription = model.MetaDescription.Trim(),
            SearchIntent = model.SearchIntent!.Value,
            PrimaryKeyword = model.PrimaryKeyword.Trim(),
            SecondaryKeywordsJson = (model.SecondaryKeywords ?? new List<string>()).Serialize(),
            Cta = model.Cta,

            BriefJson = model.Brief.Serialize(),
            BodyMarkdown = model.BodyMarkdown,
            BodyHtml = null,
            FaqJson = model.Faq.Serialize(),
            FooterJson = model.Footer.Serialize(),

            SelfScoreJson = model.SelfScore.Serialize(),
            SelfScoreTotal = score.Total,

            Status = forcedStatus,
            StatusReason = score.ForcedReason,

            WordCount = _renderer.CountWords(model.BodyMarkdown),
            CurrentVersionNo = 1,
            DraftedBy = model.DraftedBy.Trim(),
            RunLogId = model.RunLogId,

            UpdatedContentAt = now,
        };
        // The article and its version are stamped with the same actor and the same now value, so
        // their timestamps match UpdatedContentAt and the topic's UpdatedTime.
        article.Stamp(actor, now);

        // Every write below shares this transaction, so a failure at any step leaves no partial
        // article, images, version or topic change.
        using var transaction = _articleRepo.BeginTransaction();
        try
        {
            // The article is inserted first because the image, version, topic and audit rows all
            // read article.Id afterwards.
            await _articleRepo.InsertAsync(article);

            var imageEntries = model.Images.Select(x => x.ToEntity(article.Id)).ToList();
            await _imageRepo.InsertAsync(imageEntries);

            // Version 1 snapshots the same fields that were just stored, matching CurrentVersionNo
            // = 1 on the article.
            var version = new ContentArticleVersion
            {
                ArticleId = article.Id,
                VersionNo = 1,
                Title = article.Title,
                MetaDescription = article.MetaDescription,
                BodyMarkdown = article.BodyMarkdown,
                FaqJson = article.FaqJson,
                BriefJson = article.BriefJson,
                SelfScoreJson = article.SelfScoreJson,
                ChangedBy = article.DraftedBy,
                ChangeNote = "Tạo bản nháp",
            };
            version.Stamp(actor, now);
            await _versionRepo.InsertAsync(version);

            topic.Status = ContentTopicStatus.DRAFTED;
            topic.ArticleId = article.Id;
            // DraftedAt is the calendar date at a +07:00 offset. For example, a draft created at
            // 18:30 UTC falls on the next day's date.
            topic.DraftedAt = now.ToOffset(TimeSpan.FromHours(7)).Date;
            topic.UpdatedBy = actor.UserId;
            topic.UpdatedByUserName = actor.UserName ?? string.Empty;
            topic.UpdatedTime = now;
            await _topicRepo.UpdateAsync(topic);

            await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                actor,
                "create_article_draft",
                nameof(ContentArticle),
                article.Id,
                new { article.TopicCode, article.Slug, Status = article.Status.ToString(), imageCounts }.Serialize(),
                now));

            // Nothing is visible to other requests until this commit succeeds.
            await transaction.CommitAsync();
        }
        catch (Exception ex)
        {
            // The transaction is rolled back before any classification or re-query, so the lookups
            // below run outside the failed transaction.
            await transaction.RollbackAsync();

            // Hai request đua tạo bản nháp cho cùng một đề đều qua được các kiểm tra phía
            // trước rồi va vào ràng buộc unique
            var error = ex.ToString();
            // Exception.ToString includes inner exceptions, so the index name raised by the
            // database can be found in the text. A TopicCode index hit leads to ALREADY_EXISTS, a
            // Slug index hit returns SLUG_TAKEN with a suggestion, and any other error is
            // rethrown.
            if (!error.Contains(TopicCodeUniqueIndex, StringComparison.Ordinal))
            {
                if (!error.Contains(SlugUniqueIndex, StringComparison.Ordinal)) throw;
                _logger.LogWarning("Tạo nháp cho đề {TopicCode} va chạm đồng thời (unique Slug {Slug})",
                    code, slug);
                return Fail("SLUG_TAKEN", $"Slug \"{slug}\" đã được dùng",
                    new Dictionary<string, object> { ["Suggestion"] = await SuggestSlug(slug) });
            }

            // The row from the competing request is looked up again to report its Id. If it cannot
            // be found, the failure has an empty details map and a message without an article
            // number.
            var winner = await _articleRepo.Query()
                .Where(a => a.TopicCode == code)
                .Select(a => new { a.Id })
                .FirstOrDefaultAsync();
            _logger.LogWarning("Tạo nháp cho đề {TopicCode} va chạm đồng thời (unique TopicCode); bài thắng #{ArticleId}",
                code, winner?.Id);
            var details = new Dictionary<string, object>();
            if (winner != null)
            {
                details["ArticleId"] = winner.Id;
            }
            return Fail("ALREADY_EXISTS",
                winner != null ? $"Đề {code} đã có bài #{winner.Id}" : $"Đề {code} vừa được một request khác nhận cùng lúc",
                details);
        }

        // This runs only after a successful commit, so article.Id here is the persisted Id.
        _logger.LogInformation("Tạo bản nháp bài #{ArticleId} cho đề {TopicCode}, slug {Slug}, trạng thái {Status}: " +
                               "{ImageCount} ảnh, {WarningCount} cảnh báo",
            article.Id, article.TopicCode, article.Slug, article.Status,
            model.Images.Count, warnings.Count);

        var result = new ContentArticleCreateResultModel
        {
            ArticleId = article.Id,
            VersionNo = 1,
            Status = article.Status,
            StatusStr = article.Status.GetDescription(),
            ImageCounts = imageCounts,
        };

        // Warnings are converted to plain strings for the result, in the order they were
        // collected.
        return ContentStoreResult<ContentArticleCreateResultModel>.Ok(
            result, warnings.Select(w => w.ToString()));
    }
}

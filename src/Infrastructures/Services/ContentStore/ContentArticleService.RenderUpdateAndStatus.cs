/*
 * Renders a stored article as HTML or Markdown with its FAQ appended, applies partial edits to
 * editable articles, and performs manual status changes. Update runs its checks in a fixed order:
 * size cap, lookup, status lock, version match, merge of the patch over stored fields, form
 * checks, content gate, self-score, then image set. Any failing check returns at once and nothing
 * is written. Update and SetStatus change the loaded article in memory first, then save the
 * article and an audit row (plus a version row for Update) in one transaction that is rolled back
 * and rethrown on any error.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public partial class ContentArticleService : IContentArticleService
    {
        /// <summary>
        /// Returns null when the article does not exist, and a validation result when the format is
        /// unknown. A blank format means HTML; otherwise the format is trimmed and lower-cased, so
        /// a padded or upper-case spelling of a known format is accepted.
        /// </summary>
        public async Task<ContentStoreResult<ContentArticleRenderModel>?> Render(int id, string format)
        {
            var fmt = string.IsNullOrWhiteSpace(format) ? FormatHtml : format.Trim().ToLowerInvariant();
            // The error message quotes the caller's raw input, not the normalized value.
            if (fmt != FormatHtml && fmt != FormatMarkdown) {
                var bag = new ContentStoreValidationResult();
                bag.AddError("VALIDATION_ERROR", "FORMAT", "format", $"format phải là \"{FormatHtml}\" hoặc \"{FormatMarkdown}\", nhận \"{format}\"");
                return ContentStoreResult<ContentArticleRenderModel>.FromValidation(bag);
            }
            // The article is only read here, so it is loaded without change tracking.
            var article = await _articleRepo.Query().AsNoTracking().FirstOrDefaultAsync(a => a.Id == id);
            if (article == null) return null;
            var bodyMd = article.BodyMarkdown ?? string.Empty;
            // A null deserialization result becomes an empty list, which gives FaqCount 0 and no
            // FAQ section.
            var faq = ContentStoreJson.Deserialize<List<ContentFaqModel>>(article.FaqJson) ?? new List<ContentFaqModel>();
            var faqMd = BuildFaqMarkdown(faq);
            // For HTML, body and FAQ are rendered separately and joined, and rendering is skipped
            // for an empty FAQ. For Markdown, the raw texts are joined, and the FAQ block's
            // leading blank lines keep it apart from the body.
            var content = fmt == FormatHtml
                ? _renderer.RenderHtml(bodyMd) + (faqMd.Length > 0 ? _renderer.RenderHtml(faqMd) : string.Empty)
                : bodyMd + faqMd;
            // H2Count is taken from the body only, so the FAQ section heading is not counted.
            var model = new ContentArticleRenderModel {
                ArticleId = article.Id,
                TopicCode = article.TopicCode,
                Slug = article.Slug,
                Title = article.Title,
                Format = fmt,
                Content = content,
                H2Count = _renderer.GetH2Headings(bodyMd).Count,
                FaqCount = faq.Count
            };
            return ContentStoreResult<ContentArticleRenderModel>.Ok(model);
        }
        /// <summary>
        /// Builds one level-two section heading, then each question as a level-three heading
        /// followed by its answer. For example, two items give one "##" line and two "###" lines,
        /// and an empty list gives an empty string.
        /// </summary>
        private static string BuildFaqMarkdown(List<ContentFaqModel> faq)
        {
            if (faq.Count == 0) return string.Empty;
            var b = new StringBuilder();
            b.Append("\n\n## Câu hỏi thường gặp\n\n");
            foreach (var item in faq)
                b.Append($"### {item.Q}\n\n{item.A}\n\n");
            return b.ToString();
        }
        public async Task<ContentStoreResult<ContentArticleUpdateResultModel>> Update(
            ContentArticleUpdateModel model, ContentActor actor)
        {
            // A null actor is replaced by a default instance so that Touch, NewVersion and the
            // audit row always receive an object.
            actor = actor ?? new ContentActor();
            if (model?.Patch == null) {
                return ContentStoreResult<ContentArticleUpdateResultModel>.Fail("VALIDATION_ERROR", "Thiếu payload sửa bài (Patch)");
            }
            var patch = NormalizeUnicode(model.Patch); // trước pass: normalize cách viết, cổng chặn mới thấy lệnh dạng chữ
            // Only a body supplied in the patch is measured, and it is measured after
            // normalization; a stored body is not rechecked here.
            if (patch.BodyMarkdown != null && patch.BodyMarkdown.Length > ContentStoreErrorCodes.BodyMarkdownMaxChars) {
                return ContentStoreResult<ContentArticleUpdateResultModel>.Fail(
                    "PAYLOAD_TOO_LARGE",
                    $"Thân bài {patch.BodyMarkdown.Length:N0} ký tự, vượt giới hạn {ContentStoreErrorCodes.BodyMarkdownMaxChars:N0}",
                    extra: new Dictionary<string, object?> {
                        ["BodyMarkdownLength"] = patch.BodyMarkdown.Length,
                        ["BodyMarkdownMaxChars"] = ContentStoreErrorCodes.BodyMarkdownMaxChars
                    });
            }
            var article = await FindForEdit(model.ArticleId, model.TopicCode);
            if (article == null) {
                return ContentStoreResult<ContentArticleUpdateResultModel>.Fail("ARTICLE_NOT_FOUND",
                    NotFoundMessage(model.ArticleId, model.TopicCode));
            }
            // Content of approved or published articles is locked; the caller must move the
            // article back to pending through a status change first.
            if (article.Status == ContentArticleStatus.Approved || article.Status == ContentArticleStatus.Published) {
                return ContentStoreResult<ContentArticleUpdateResultModel>.Fail(
                    "INVALID_TRANSITION",
                    $"Bài #{article.Id} đang ở trạng thái đã duyệt/đã đăng — chuyển về 'Chờ duyệt' trước khi sửa nội dung",
                    extra: new Dictionary<string, object?> { ["Status"] = article.Status.ToString() });
            }
            // Optimistic concurrency check. For example, if the stored version is 5 and the
            // payload expects 4, the call fails with VERSION_CONFLICT, includes the current
            // article so the client can rebase, and writes nothing.
            if (article.CurrentVersionNo != model.ExpectedVersion) {
                var data = new Dictionary<string, object?> {
                    ["CurrentVersion"] = article.CurrentVersionNo,
                    ["ExpectedVersion"] = model.ExpectedVersion,
                    ["Current"] = await GetById(article.Id)
                };
                return ContentStoreResult<ContentArticleUpdateResultModel>.Fail("VERSION_CONFLICT",
                    $"Bài #{article.Id} đang ở bản {article.CurrentVersionNo}, payload gửi bản {model.ExpectedVersion}", extra: data);
            }

            // Merge rule: a null patch field keeps the stored value, so a patch cannot clear a
            // field. An empty string is applied as given and is then rejected by the form check
            // for required fields.
            var title = patch.Title ?? article.Title;
            var altTitles = patch.AltTitles ?? ContentStoreJson.DeserializeStringList(article.AltTitlesJson);
            var meta = patch.MetaDescription ?? article.MetaDescription;
            var body = patch.BodyMarkdown ?? article.BodyMarkdown;
            // FAQ falls back to an empty list, while brief, footer and self-score may remain null
            // after the merge.
            var faq = patch.Faq ?? ContentStoreJson.Deserialize<List<ContentFaqModel>>(article.FaqJson) ?? new List<ContentFaqModel>();
            var brief = patch.Brief ?? ContentStoreJson.Deserialize<ContentArticleBriefModel>(article.BriefJson);
            var footer = patch.Footer ?? ContentStoreJson.Deserialize<ContentArticleFooterModel>(article.FooterJson);
            var cta = patch.Cta ?? article.Cta;
            var selfScore = patch.SelfScore ?? ContentStoreJson.Deserialize<ContentSelfScoreModel>(article.SelfScoreJson);

            // 2) Kiểm khuôn payload (độ dài) — bản sửa vẫn nằm trong ràng buộc bài viết
            var form = ValidatePatchForm(title, altTitles, meta, body, cta);
            if (!form.IsValid) return ContentStoreResult<ContentArticleUpdateResultModel>.FromValidation(form, "VALIDATION_ERROR", "Payload sửa bài không hợp lệ");

            // 3) Cổng chặn — nội dung bản sửa phải sạch
            var warnings = new List<ContentStoreIssue>();
            // The brief is flattened to plain strings so that its text is screened too. Footer and
            // self-score are not passed to the gate.
            var gate = _gate.Check(new ContentGateInput {
                Title = title, AltTitles = altTitles, MetaDescription = meta, Cta = cta,
                BodyMarkdown = body, Faq = faq, BriefTexts = ContentStoreJson.FlattenStrings(brief),
                MaskPlaceholders = true
            });
            if (!gate.IsValid) return ContentStoreResult<ContentArticleUpdateResultModel>.FromValidation(gate, "CONTENT_GATE_FAILED", "Vi phạm cổng chặn nội dung");
            // Warnings are collected only from checks that passed, and the first failing check
            // returns its own errors instead.
            warnings.AddRange(gate.Warnings);

            // 4) Pass + trạng thái theo §4.4 (tách khỏi transaction — reject = kết quả hợp lệ, lưu bản tự chấm + đổi trạng thái)
            var score = _scoreValidator.Validate(selfScore);
            // A valid score result may still carry a forced status, which is applied further down.
            if (!score.IsValid) return ContentStoreResult<ContentArticleUpdateResultModel>.FromValidation(score, "SCORE_INCONSISTENT", "Phiếu tự chấm không nhất quán");
            warnings.AddRange(score.Warnings);

            // 5) Kiểm bộ ảnh + placeholder — ảnh bài KHÔNG đổi khi sửa bài
            var h2 = _renderer.GetH2Headings(body);
            // Images are not edited here, but they are checked against the H2 headings of the new
            // body, because a body edit can rename or remove the headings that images point to.
            var images = await _imageRepo.Query().Where(i => i.ArticleId == article.Id).OrderBy(i => i.OrderNo).ToListAsync();
            var spec = _imageValidator.Validate(new ImageSpecInput {
                Images = images.Select(ToImageModel).ToList(),
                PageType = article.PageType,
                H2Slugs = h2.Select(x => x.Slug).ToList()
            });
            if (!spec.IsValid) return ContentStoreResult<ContentArticleUpdateResultModel>.FromValidation(spec, "IMAGE_SPEC_INVALID", "Bộ ảnh vi phạm quy tắc");
            warnings.AddRange(spec.Warnings);

            var legacyCount = ContentLegacyPlaceholder.Dem(body);
            // Leftover legacy placeholders only add a warning and do not block the save.
            if (legacyCount > 0) warnings.Add(ChoTrongConSot(legacyCount));

            var now = DateTimeOffset.UtcNow;
            var previousStatus = article.Status;
            var newStatus = article.Status;
            var newReason = article.StatusReason;
            // Status choice: a status forced by the score validator wins. Otherwise a Returned
            // article that passed every check goes to Pending, and any other status stays as it
            // is.
            if (score.ForcedStatus != null)
            {
                newStatus = score.ForcedStatus.Value;
                newReason = score.ForcedReason;
            }
            else if (article.Status == ContentArticleStatus.Returned)
            {
                newStatus = ContentArticleStatus.Pending;
                newReason = $"Sửa lại đạt: qua cổng chặn, tổng {score.Total} ≥ {SelfScoreSections.RewriteThreshold}";
            }

            // Title and meta description are stored trimmed, which matches how ValidatePatchForm
            // measured them; the body is stored as given.
            article.Title = title.Trim();
            article.AltTitlesJson = ContentStoreJson.Serialize(altTitles);
            article.MetaDescription = meta.Trim();
            article.BodyMarkdown = body;
            article.BodyHtml = null; // luôn để render đồng bộ lúc phục vụ (PR-08)
            article.FaqJson = ContentStoreJson.Serialize(faq);
            article.BriefJson = ContentStoreJson.Serialize(brief);
            article.FooterJson = ContentStoreJson.Serialize(footer);
            article.Cta = cta;
            article.SelfScoreJson = ContentStoreJson.Serialize(selfScore);
            article.SelfScoreTotal = score.Total;
            article.Status = newStatus;
            article.StatusReason = newReason;
            article.WordCount = _renderer.CountWords(body);
            // Each successful update raises the version by exactly one, so the client's next
            // update must send the new number.
            article.CurrentVersionNo += 1;
            article.UpdatedContentAt = now;
            Touch(article, actor, now);

            // The version row is built after the article fields and version number are updated,
            // and a missing change note gets a default text.
            var version = NewVersion(article, actor.UserName, model.ChangeNote ?? "Sửa bài", actor, now);
            // The article update, version insert and audit insert either all commit or are all
            // rolled back, and the exception is rethrown.
            using var tx = _articleRepo.BeginTransaction();
            try
            {
                await _articleRepo.UpdateAsync(article);
                await _versionRepo.InsertAsync(version);
                // The audit payload records the new version, the status before and after, and the
                // names of the patch fields that were supplied.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                    actor, "update_article", "ContentArticle", article.Id,
                    ContentStoreJson.Serialize(new {
                        article.CurrentVersionNo,
                        From = previousStatus.ToString(),
                        To = article.Status.ToString(),
                        Changed = ChangedFieldNames(patch)
                    }), now));
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }

            // Logged only after a successful commit.
            _logger.LogInformation("Sửa bài #{ArticleId} lên bản {VersionNo}: trạng thái {From} → {To}",
                article.Id, article.CurrentVersionNo, previousStatus, article.Status);
            var result = new ContentArticleUpdateResultModel {
                ArticleId = article.Id,
                VersionNo = article.CurrentVersionNo,
                Status = article.Status,
                StatusStr = EnumHelper.GetDescription(article.Status),
                StatusReason = article.StatusReason,
                WordCount = article.WordCount
            };
            // Warnings from the gate, score, image and placeholder checks are returned as strings
            // alongside a successful result.
            return ContentStoreResult<ContentArticleUpdateResultModel>.Ok(result, warnings.Select(w => w.ToString()));
        }
        /// <summary>
        /// Reports which patch fields were supplied, not whether they differ from the stored
        /// values, and always lists them in this fixed order.
        /// </summary>
        private static List<string> ChangedFieldNames(ContentArticlePatchModel patch)
        {
            var f = new List<string>();
            if (patch.Title != null) f.Add("Title");
            if (patch.AltTitles != null) f.Add("AltTitles");
            if (patch.MetaDescription != null) f.Add("MetaDescription");
            if (patch.BodyMarkdown != null) f.Add("BodyMarkdown");
            if (patch.Faq != null) f.Add("Faq");
            if (patch.Brief != null) f.Add("Brief");
            if (patch.Footer != null) f.Add("Footer");
            if (patch.Cta != null) f.Add("Cta");
            if (patch.SelfScore != null) f.Add("SelfScore");
            return f;
        }
        /// <summary>
        /// Collects every error instead of stopping at the first, so the client sees all problems
        /// in one response.
        /// </summary>
        private static ContentStoreValidationResult ValidatePatchForm(string title, List<string> altTitles,
            string meta, string body, string cta)
        {
            var bag = new ContentStoreValidationResult();
            if (string.IsNullOrWhiteSpace(title))
                bag.AddError("VALIDATION_ERROR", "REQUIRED", "Title", "Title không được rỗng");
            else
                CheckMaxLength(bag, "Title", title.Trim(), TitleMaxLength);
            var alt = altTitles ?? new List<string>();
            // Exactly two non-blank alternative titles are required. With three entries, the count
            // error is added and all three are still length-checked.
            if (alt.Count != 2 || alt.Any(string.IsNullOrWhiteSpace))
                bag.AddError("VALIDATION_ERROR", "COUNT", "AltTitles",
                    $"AltTitles phải có đúng 2 tiêu đề thay thế không rỗng, hiện có {alt.Count}");
            // Alternative titles are length-checked untrimmed, unlike the title and meta
            // description.
            for (var i = 0; i < alt.Count; i++)
                CheckMaxLength(bag, $"AltTitles[{i}]", alt[i], AltTitleMaxLength);
            if (string.IsNullOrWhiteSpace(meta))
                bag.AddError("VALIDATION_ERROR", "REQUIRED", "MetaDescription", "MetaDescription không được rỗng");
            else
                CheckMaxLength(bag, "MetaDescription", meta.Trim(), MetaDescriptionMaxLength);
            // The body is only required to be non-blank here; its length cap is enforced earlier,
            // and only for a patched body.
            if (string.IsNullOrWhiteSpace(body))
                bag.AddError("VALIDATION_ERROR", "REQUIRED", "BodyMarkdown", "BodyMarkdown không được rỗng");
            CheckMaxLength(bag, "Cta", cta, CtaMaxLength);
            return bag;
        }
        /// <summary>
        /// Handles manual status changes. The checks run from specific to general, so Approved,
        /// Published, leaving Approved and update-only moves each get their own message before the
        /// generic transition test.
        /// </summary>
        public async Task<ContentStoreResult<ContentArticleStatusResultModel>> SetStatus(
            ContentArticleStatusModel model, ContentActor actor)
        {
            actor = actor ?? new ContentActor();
            if (model == null || model.Status == null) {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("VALIDATION_ERROR", "Thiếu trạng thái đích");
            }
            // Lookup is by id only, with no topic-code filter.
            var article = await FindForEdit(model.ArticleId, null);
            if (article == null) {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("ARTICLE_NOT_FOUND", NotFoundMessage(model.ArticleId, null));
            }
            var from = article.Status;
            var to = model.Status.Value;
            // The allowed targets are computed once so that every rejection can list what the
            // caller may choose instead.
            var allowed = ContentArticleTransitions.ManualTargetsFrom(from);
            // Setting the status the article already has is rejected instead of being treated as a
            // no-op.
            if (to == from) {
                return InvalidTransition($"Bài #{article.Id} đã ở trạng thái \"{EnumHelper.GetDescription(from)}\"", allowed);
            }
            if (to == ContentArticleStatus.Approved) {
                return InvalidTransition(
                    "Chuyển sang \"Đã duyệt\" phải qua kiểm điều kiện đăng (§3.3d) — dùng đường duyệt riêng (POST ContentArticle/Approve, role ContentStore.Approve)",
                    allowed);
            }
            if (to == ContentArticleStatus.Published) {
                return InvalidTransition("\"Đã đăng\" do job đồng bộ với CMS đặt sau khi xuất bản (GĐ F), không đổi tay được", allowed);
            }
            // Leaving Approved is rejected here whatever the target is.
            if (from == ContentArticleStatus.Approved) {
                return InvalidTransition("Bài đã duyệt chỉ rút lại bằng đường riêng (POST ContentArticle/RevokeApproval, role ContentStore.Approve)", allowed);
            }
            // Pairs marked update-only can be reached only through Update after the edit passes
            // its checks.
            if (ContentArticleTransitions.IsUpdateOnly(from, to)) {
                return InvalidTransition(
                    "Bài \"Cần viết lại\" chỉ trở lại hàng chờ duyệt qua update_article khi bản sửa lành cổng chặn và đạt ≥ 70 điểm",
                    allowed);
            }
            if (!ContentArticleTransitions.IsAllowed(from, to)) {
                return InvalidTransition(
                    $"Không chuyển được từ \"{EnumHelper.GetDescription(from)}\" sang \"{EnumHelper.GetDescription(to)}\"",
                    allowed);
            }
            // A null or blank reason becomes empty; the target status decides whether a reason is
            // mandatory.
            var reason = (model.Reason ?? string.Empty).Trim();
            if (reason.Length == 0 && RequiresReason(to)) {
                return ContentStoreResult<ContentArticleStatusResultModel>.Fail("VALIDATION_ERROR",
                    $"Chuyển sang \"{EnumHelper.GetDescription(to)}\" phải nêu lý do");
            }

            var now = DateTimeOffset.UtcNow;
            article.Status = to;
            // An empty reason clears any earlier reason instead of keeping it.
            article.StatusReason = reason.Length > 0 ? reason : null;
            Touch(article, actor, now);
            using var tx = _articleRepo.BeginTransaction();
            try
            {
                await _articleRepo.UpdateAsync(article);
                // The audit row records the source status, the target status and the reason
                // stored.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                    actor, "set_article_status", "ContentArticle", article.Id,
                    ContentStoreJson.Serialize(new { From = from.ToString(), To = to.ToString(), article.StatusReason }), now));
                await tx.CommitAsync();
            }
            catch { await tx.RollbackAsync(); throw; }

            _logger.LogInformation("Bài #{ArticleId} đổi trạng thái {From} → {To}", article.Id, from, to);
            // The previous status is returned with its description so the client can show the
            // change that was made.
            var result = new ContentArticleStatusResultModel {
                ArticleId = article.Id,
                PreviousStatus = from,
                PreviousStatusStr = EnumHelper.GetDescription(from),
                Status = to,
                StatusStr = EnumHelper.GetDescription(to),
                StatusReason = article.StatusReason
            };
            return ContentStoreResult<ContentArticleStatusResultModel>.Ok(result);
        }
    }
}

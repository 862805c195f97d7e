/*
 * Turns an approved content-store article into a CMS Post and keeps the two in step afterwards.
 * Publish re-checks the article and resolves a CMS category, tag names and an unused slug. It
 * renders the Markdown body to HTML with inline images and sanitizes it. It then either returns a
 * preview (dry run) or, inside one transaction, inserts the Post with its UrlRecord, FAQs,
 * PostCategory and PostTag rows and marks the article. ResyncImages rebuilds the hero image and
 * body of an already-published article and writes back only what differs. SyncPublishedStatus
 * promotes articles whose Post has turned Published, and Categories lists the categories offered
 * for choice.
 */
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ContentArticleStatus = Lada.Framework.Data.Enums.ContentArticleStatus;
using PostStatus = Lada.Framework.Data.Domains.Cms.PostStatus;
using PostVisibility = Lada.Framework.Data.Domains.Cms.PostVisibility;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Stateless apart from its injected repositories and settings, so every method reloads what it
    /// needs from the database. Publish and ResyncImages share the same image selection, rendering
    /// and sanitizing helpers, so a resync compares against exactly what a publish would have
    /// produced.
    /// </summary>
    public class ContentPublishService : IContentPublishService
    {
        /// <summary>Khoá cờ bật/tắt xuất bản — tắt thì soát thử vẫn chạy được, còn nút Xuất bản từ chối.</summary>
        public const string PublishEnabledKey = "ContentStore.PublishEnabled";

        /// <summary>Danh mục CMS mặc định khi bài không nối được nhánh nội dung — Id của Category trong CMS.</summary>
        public const string DefaultCategoryKey = "ContentStore.DefaultCategoryId";

        /// <summary>Role cho phép ĐĂNG ngay.</summary>
        public const string RolePostPublish = "Post.Publish";
        /// <summary>
        /// Holding either this role or Post.Publish is enough for PublishNow, and both names are
        /// matched case-insensitively.
        /// </summary>
        public const string RoleFounder = "Founder";

        /// <summary>Độ dài tối đa của các cột trong CMS.</summary>
        private const int PostTitleMax = 512;
        /// <summary>
        /// These limits are applied by Cut, which trims and then truncates silently. The exception
        /// is the FAQ pair: over-long FAQs are rejected before any write rather than cut.
        /// </summary>
        private const int PostShortDescriptionMax = 512;
        private const int UrlRecordSlugMax = 512;
        private const int FaqQuestionMax = 512;
        private const int FaqAnswerMax = 1024;
        private const int TagNameMax = 256;

        /// <summary>
        /// Every timestamp written here is the current UTC instant expressed at a +7 hour offset,
        /// so stored times carry that offset rather than +00:00.
        /// </summary>
        private static readonly TimeSpan MuiGioVn = TimeSpan.FromHours(7);

        /// <summary>
        /// Repositories for the content-store side (article, audit log) and the CMS side (Post,
        /// UrlRecord, category links, tags). Publish writes to both sides inside a transaction
        /// opened from the article repository.
        /// </summary>
        private readonly IRepository<ContentArticle> _articleRepo;
        private readonly IRepository<ContentAuditLog> _auditRepo;
        private readonly IRepository<Post> _postRepo;
        private readonly IRepository<UrlRecord> _urlRecordRepo;
        private readonly IRepository<PostCategory> _postCategoryRepo;
        private readonly IRepository<Lada.Framework.Data.Domains.Cms.Category> _categoryRepo;
        private readonly IRepository<Tag> _tagRepo;
        private readonly IRepository<PostTag> _postTagRepo;
        private readonly IContentArticleService _articleService;
        private readonly IMarkdownRenderer _renderer;
        private readonly IContentHtmlSanitizer _sanitizer;
        private readonly IAppConfigService _appConfig;
        private readonly IUserRoleResolver _roles;
        private readonly CmsSetting _cmsSettings;
        private readonly ILogger<ContentPublishService> _logger;

        public ContentPublishService(
            IRepository<ContentArticle> articleRepo, IRepository<ContentAuditLog> auditRepo,
            IRepository<Post> postRepo, IRepository<UrlRecord> urlRecordRepo,
            IRepository<PostCategory> postCategoryRepo, IRepository<Lada.Framework.Data.Domains.Cms.Category> categoryRepo,
            IRepository<Tag> tagRepo, IRepository<PostTag> postTagRepo,
            IContentArticleService articleService, IMarkdownRenderer renderer, IContentHtmlSanitizer sanitizer,
            IAppConfigService appConfig, IUserRoleResolver roles,
            IOptions<CmsSetting> cmsSettings, ILogger<ContentPublishService> logger)
        {
            _articleRepo = articleRepo;
            _auditRepo = auditRepo;
            _postRepo = postRepo;
            _urlRecordRepo = urlRecordRepo;
            _postCategoryRepo = postCategoryRepo;
            _categoryRepo = categoryRepo;
            _tagRepo = tagRepo;
            _postTagRepo = postTagRepo;
            _articleService = articleService;
            _renderer = renderer;
            _sanitizer = sanitizer;
            _appConfig = appConfig;
            _roles = roles;
            // A missing options object falls back to a default CmsSetting. The SEO lookups later
            // use ?. and 0, so a missing SeoSetting simply skips word-based trimming.
            _cmsSettings = cmsSettings?.Value ?? new CmsSetting();
            _logger = logger;
        }

        /// <summary>
        /// Returns a failure result with a code rather than throwing for every validation problem.
        /// Only exceptions raised during the write transaction propagate, after a rollback. The
        /// checks run from cheapest to most expensive, and nothing is written unless DryRun is
        /// false and every check passes.
        /// </summary>
        public async Task<ContentStoreResult<ContentPublishResultModel>> Publish(ContentPublishModel model, ContentActor actor)
        {
            // A null actor becomes an empty one, so later stamping and logging never dereference
            // null.
            actor ??= new ContentActor();
            if (model == null || model.ArticleId <= 0)
                return Fail("VALIDATION_ERROR", "Thiếu ArticleId");
            // Guards against integer values cast into the enum that have no named member.
            if (!Enum.IsDefined(typeof(ContentPublishMode), model.Mode))
                return Fail("VALIDATION_ERROR", $"Chế độ đăng không hợp lệ ({(int)model.Mode})");

            // Dry runs skip the flag so a preview still works while publishing is switched off.
            if (!model.DryRun)
            {
                // When the key is absent the default "false" applies, so publishing stays off
                // until the flag is explicitly set to "true" or "1".
                var bat = IsTrue(await _appConfig.GetConfigValueAsync(PublishEnabledKey, "false"));
                if (!bat)
                    return Fail("PUBLISH_DISABLED",
                        $"Xuất bản đang tắt (AppConfig {PublishEnabledKey} = false). Soát thử vẫn chạy được.");
            }

            // Author and Checker are loaded for the result's names, and Images for hero and inline
            // selection, so no further lazy loads are needed.
            var article = await _articleRepo.Query()
                .Include(a => a.Author)
                .Include(a => a.Checker)
                .Include(a => a.Images)
                .FirstOrDefaultAsync(a => a.Id == model.ArticleId);
            if (article == null) return Fail("ARTICLE_NOT_FOUND", $"Không có bài #{model.ArticleId}");
            // Only Approved articles can be published. PendingPublish leaves the article Approved,
            // so a second publish attempt is caught by the PostId check that follows.
            if (article.Status != ContentArticleStatus.Approved)
                return Fail("INVALID_TRANSITION",
                    $"Chỉ xuất bản được bài đã duyệt; bài #{article.Id} đang ở \"{EnumHelper.GetDescription(article.Status)}\"",
                    new Dictionary<string, object> { ["Status"] = article.Status.ToString() });
            // An existing PostId blocks a second Post for the same article; later changes go
            // through the CMS or ResyncImages.
            if (article.PostId.HasValue && article.PostId.Value > 0)
                return Fail("ALREADY_EXISTS", $"Bài #{article.Id} đã xuất bản rồi (Post #{article.PostId}) — sửa tiếp thì sửa trong CMS",
                    new Dictionary<string, object> { ["PostId"] = article.PostId.Value, ["PublishedUrl"] = article.PublishedUrl ?? string.Empty });

            // 1. Điều kiện đăng — chạy lại lúc đăng
            var check = await _articleService.PublishCheck(article.Id);
            // A null result or null Data from the article service is treated as not found rather
            // than as not ready.
            var checkData = check?.Data;
            if (checkData == null)
                return Fail("ARTICLE_NOT_FOUND", $"Không đọc được điều kiện đăng của bài #{article.Id}");
            // Every failed check becomes its own issue entry, and the full check list is returned
            // in the extra data so the caller can show passed and failed rules side by side.
            if (!checkData.Ready)
                return ContentStoreResult<ContentPublishResultModel>.Fail("PUBLISH_PRECONDITION_FAILED",
                    $"Bài #{article.Id} đã duyệt nhưng KHÔNG còn đủ điều kiện đăng ({checkData.Missing.Count} điều kiện) — " +
                    "điều kiện được kiểm lại tại thời điểm đăng, không phải tại thời điểm duyệt",
                    checkData.Checks.Where(c => !c.Passed)
                        .Select(c => new ContentStoreIssue { Code = "PUBLISH_PRECONDITION_FAILED",
                            Rule = c.Rule, Message = $"{c.Label}: {c.Detail}" }).ToList(),
                    new Dictionary<string, object> { ["Missing"] = checkData.Missing, ["Checks"] = checkData.Checks });

            // 2. Quyền ĐĂNG ngay
            if (model.Mode == ContentPublishMode.PublishNow)
            {
                // A null role list is treated as empty, which denies PublishNow; queue-only
                // publishing needs no role here.
                var roles = await _roles.GetRolesAsync(actor.UserId) ?? new List<string>();
                var coQuyen = roles.Contains(RolePostPublish, StringComparer.OrdinalIgnoreCase)
                           || roles.Contains(RoleFounder, StringComparer.OrdinalIgnoreCase);
                if (!coQuyen)
                    return Fail("FORBIDDEN",
                        $"\"Đăng ngay\" cần role {RolePostPublish}; tài khoản này chỉ đưa được bài vào hàng chờ đăng");
            }

            // 3. Danh mục + tag + slug — nhẹ, chạy trước để lỗi vặt không chiếm transaction
            var (category, categorySource, loi) = await ResolveCategory(model.CmsCategoryId ?? article.CmsCategoryId, article.CategoryL2);
            // An explicit CmsCategoryId on the request overrides the one stored on the article.
            // When both are missing, ResolveCategory falls back to the content branch code and
            // then to the AppConfig default.
            if (loi != null) return Fail(loi.Value.code, loi.Value.message);

            // Tag names are computed now, but tags are written only inside the transaction by
            // GhiTag.
            var tenTag = GomTenTag(article);
            var slug = (article.Slug ?? string.Empty).Trim();
            // The slug is trimmed but not otherwise normalized, so it must already be URL-ready on
            // the article. It is never truncated here; an overlong slug is rejected.
            if (slug.Length == 0 || slug.Length > UrlRecordSlugMax)
                return Fail("VALIDATION_ERROR", $"Slug của bài rỗng hoặc dài quá {UrlRecordSlugMax} ký tự");

            // QueryAll is used and IsDeleted is selected, so a soft-deleted UrlRecord with the
            // same slug also counts as taken, and the message says so.
            var urlTrung = await _urlRecordRepo.QueryAll()
                .Where(u => u.Slug == slug)
                .Select(u => new { u.Id, u.EntityName, u.PostId, u.IsDeleted })
                .FirstOrDefaultAsync();
            if (urlTrung != null)
                return Fail("SLUG_TAKEN",
                    $"Slug \"{slug}\" đã có trên website (UrlRecord #{urlTrung.Id}, {urlTrung.EntityName}" +
                    $"{(urlTrung.IsDeleted ? ", đã xoá mềm nhưng vẫn giữ chỗ" : string.Empty)}) — đổi slug của bài rồi đăng lại",
                    new Dictionary<string, object>
                    {
                        ["UrlRecordId"] = urlTrung.Id,
                        ["EntityName"] = urlTrung.EntityName ?? string.Empty,
                        ["IsDeleted"] = urlTrung.IsDeleted,
                    });

            // 4. HTML
            var anhSong = (article.Images ?? new List<ContentImage>())
                .Where(i => !i.IsDeleted).ToList();

            // Only images that are not deleted, not Rejected and that have an AssetUrl can become
            // the hero or an inline image. The hero is the first such Banner, so image order
            // decides it when several exist.
            var hero = ChonAnhDaiDien(anhSong);
            var trongBai = ChonAnhTrongBai(anhSong);
            // Images that are usable but still awaiting approval are published anyway. They are
            // only counted here so the result can warn about them.
            var chuahaduyet = anhSong.Where(i => DungDuocKhiDang(i) && i.Status != ContentImageStatus.Approved).ToList();

            // The same XoaHet pass is applied to body, title, meta description, each FAQ and
            // inline captions before anything is rendered or stored.
            var noiDung = ContentLegacyPlaceholder.XoaHet(article.BodyMarkdown);
            var tieuDe = ContentLegacyPlaceholder.XoaHet(article.Title ?? string.Empty);
            var moTa = ContentLegacyPlaceholder.XoaHet(article.MetaDescription ?? string.Empty);

            var html = _renderer.RenderHtml(noiDung);
            var dungCoAnh = ContentPublishHtmlBuilder.Build(html, trongBai);

            // FaqJson is deserialized twice. This copy is cleaned for output; faqGoc below keeps
            // the raw text, so Dem counts what was present before cleaning. Null FAQ entries stay
            // null here and are dropped later by the validity filter.
            var faqs = (ContentStoreJson.Deserialize<List<ContentFaqModel>>(article.FaqJson) ?? new List<ContentFaqModel>())
                .Select(f => f == null ? null : new ContentFaqModel { Q = ContentLegacyPlaceholder.XoaHet(f.Q ?? string.Empty), A = ContentLegacyPlaceholder.XoaHet(f.A ?? string.Empty) })
                .ToList();

            var daBo = new List<string>();
            // Each section whose raw text had a positive Dem count is named in the warning. For
            // example, a raw title and the second FAQ both containing one produce "tiêu đề, câu
            // FAQ #2".
            if (ContentLegacyPlaceholder.Dem(article.BodyMarkdown) > 0) daBo.Add("thân bài");
            if (ContentLegacyPlaceholder.Dem(article.Title ?? string.Empty) > 0) daBo.Add("tiêu đề");
            if (ContentLegacyPlaceholder.Dem(article.MetaDescription ?? string.Empty) > 0) daBo.Add("mô tả meta");
            // Captions are checked on all live images, whereas the leftover check further down
            // looks only at the inline images that are actually published.
            if (anhSong.Any(i => ContentLegacyPlaceholder.Dem(i.CaptionAlt ?? string.Empty) > 0)) daBo.Add("chú thích ảnh");
            var faqGoc = ContentStoreJson.Deserialize<List<ContentFaqModel>>(article.FaqJson) ?? new List<ContentFaqModel>();
            // FAQ numbers here are 1-based positions in the stored list, empty entries included,
            // so they match what the editor sees in the draft.
            for (var k = 0; k < faqGoc.Count; k++)
                if (ContentLegacyPlaceholder.Dem((faqGoc[k]?.Q ?? string.Empty) + " " + (faqGoc[k]?.A ?? string.Empty)) > 0)
                    daBo.Add($"câu FAQ #{k + 1}");
            var warning = daBo.Count > 0
                ? "Đã bỏ chỗ trống [[CẦN …]] ở: " + string.Join(", ", daBo) +
                  " — bài lên CMS không có những chỗ đó. Muốn bài đủ nghĩa thì sửa bản nháp trước: viết thẳng số vào bài, " +
                  "số chưa có thì viết định tính và ghi khoản còn thiếu vào brief.data_needed, rồi đăng lại"
                : null;

            // Body and table of contents are sanitized separately; their removal counts and lists
            // are merged in the result, with TOC items prefixed "mục lục: ".
            var htmlSanitize = _sanitizer.Sanitize(dungCoAnh.Html);
            var tocSanitize = _sanitizer.Sanitize(dungCoAnh.Toc);

            // Sau lược mà vẫn còn chuỗi chờ bổ sung thì đó là dạng lạ ngoài luật lược — nói thẳng thay vì im.
            var conSot = new List<string>();
            // ConSot runs on the already-cleaned and sanitized output. Anything it still finds is
            // appended to the same warning rather than blocking the publish.
            if (ContentLegacyPlaceholder.ConSot(htmlSanitize.Html)) conSot.Add("thân bài");
            if (ContentLegacyPlaceholder.ConSot(tocSanitize.Html)) conSot.Add("mục lục");
            if (ContentLegacyPlaceholder.ConSot(tieuDe)) conSot.Add("tiêu đề");
            if (ContentLegacyPlaceholder.ConSot(moTa)) conSot.Add("mô tả meta");
            for (var k = 0; k < faqs.Count; k++)
                if (ContentLegacyPlaceholder.ConSot((faqs[k]?.Q ?? string.Empty) + " " + (faqs[k]?.A ?? string.Empty)))
                    conSot.Add($"câu FAQ #{k + 1}");
            if (trongBai.Any(i => ContentLegacyPlaceholder.ConSot(i.CaptionAlt ?? string.Empty)))
                conSot.Add("chú thích ảnh");
            if (conSot.Count > 0)
                warning = (warning == null ? string.Empty : warning + " · ") +
                          "CHƯA SẠCH: vẫn còn chuỗi [[CẦN …]] dạng lạ ở " + string.Join(", ", conSot) +
                          " — bài lên CMS sẽ hiện nguyên chuỗi đó, sửa bản nháp rồi đăng lại";

            // Chỉ FAQ có cả hỏi lẫn đáp mới lên bảng Faq.
            var faqHopLe = faqs.Where(f => !string.IsNullOrWhiteSpace(f?.Q) && !string.IsNullOrWhiteSpace(f?.A)).ToList();
            // The Index counts only FAQs that have both a question and an answer, so Faq[2] in an
            // issue is the second valid FAQ, which may differ from its position in the draft.
            // Lengths are measured after Trim, the same way Cut measures them when writing.
            var faqQuaDai = faqHopLe.Select((f, i) => new { Index = i + 1, f.Q, f.A })
                .Where(f => f.Q.Trim().Length > FaqQuestionMax || f.A.Trim().Length > FaqAnswerMax)
                .ToList();
            // Over-long FAQs fail the whole publish instead of being truncated, and this check
            // runs before the dry-run return so previews report it too.
            if (faqQuaDai.Count > 0)
                return ContentStoreResult<ContentPublishResultModel>.Fail("VALIDATION_ERROR",
                    $"{faqQuaDai.Count} câu FAQ dài quá sức chứa của bảng Faq (câu hỏi ≤ {FaqQuestionMax}, trả lời ≤ {FaqAnswerMax} ký tự)",
                    faqQuaDai.Select(f => new ContentStoreIssue
                    {
                        Code = "VALIDATION_ERROR", Rule = "FAQ_TOO_LONG", Field = $"Faq[{f.Index}]",
                        Message = $"Câu hỏi {f.Q.Trim().Length} ký tự, trả lời {f.A.Trim().Length} ký tự",
                    }).ToList(),
                    null);

            // 5. Ghi
            var now = DateTimeOffset.UtcNow.ToOffset(MuiGioVn);
            // PublishNow yields a Published Post; the other defined mode yields PendingPublish,
            // and the article then stays Approved until SyncPublishedStatus sees the Post
            // published.
            var trangThaiMoi = model.Mode == ContentPublishMode.PublishNow
                               ? PostStatus.Published : PostStatus.PendingPublish;

            // The result is filled identically for dry and real runs. PostId is left out here and
            // set only after the transaction commits.
            var result = new ContentPublishResultModel
            {
                ArticleId = article.Id, TopicCode = article.TopicCode, Title = tieuDe,
                DryRun = model.DryRun, Mode = model.Mode, ModeStr = EnumHelper.GetDescription(model.Mode),
                Slug = slug, PublishedUrl = "/" + slug,
                PostStatus = trangThaiMoi, PostStatusStr = EnumHelper.GetDescription(trangThaiMoi),
                CmsCategoryId = category.Id, CmsCategoryName = category.Name, CmsCategorySource = categorySource,
                Tags = tenTag, ValidFrom = now,
                H2Count = dungCoAnh.H2Count, H3Count = dungCoAnh.H3Count,
                ImageCount = dungCoAnh.ImageCount, FaqCount = faqHopLe.Count,
                WordCount = article.WordCount, HtmlLength = htmlSanitize.Html.Length,
                Html = htmlSanitize.Html, Toc = tocSanitize.Html,
                Thumbnail = hero?.AssetUrl ?? string.Empty, OgImage = hero?.OgAssetUrl ?? string.Empty,
                KhongCoAnh = hero == null,
                SanitizerRemovedCount = htmlSanitize.RemovedCount + tocSanitize.RemovedCount,
                SanitizerRemoved = htmlSanitize.Removed.Concat(tocSanitize.Removed.Select(r => "mục lục: " + r)).ToList(),
                AuthorName = article.Author?.FullName, AuthorProfileUrl = article.Author?.ProfileUrl,
                CheckerName = article.Checker?.FullName,
            };

            // Actions describe the writes in the same order the transaction performs them, so a
            // dry run reads as a plan of the real run.
            result.Actions.Add($"Post mới ở trạng thái \"{EnumHelper.GetDescription(trangThaiMoi)}\", " +
                               $"danh mục \"{category.Name}\" (#{category.Id}) — {categorySource}");
            result.Actions.Add($"UrlRecord slug \"{slug}\" → đường dẫn công khai /{slug}");
            result.Actions.Add($"PostCategory nối bài với danh mục #{category.Id}");
            result.Actions.Add(tenTag.Count > 0
                ? $"{tenTag.Count} dòng PostTag từ từ khoá của bài: {string.Join(", ", tenTag)}"
                : "Bài không khai từ khoá nào — không có PostTag");
            result.Actions.Add(faqHopLe.Count > 0
                ? $"{faqHopLe.Count} dòng Faq + {faqHopLe.Count} dòng bảng nối FaqPost"
                : "Không có FAQ nào để ghi");
            result.Actions.Add($"ContentArticle #{article.Id}: PostId, PublishedUrl, PublishedAt, CmsCategoryId" +
                               (model.Mode == ContentPublishMode.PublishNow ? ", Status = Đã đăng" : string.Empty));
            // The two messages differ only by whether the article carried the
            // publish-without-images flag; in both cases the Post's image fields end up empty.
            if (result.KhongCoAnh)
                result.Actions.Add(article.PublishWithoutImages
                    ? "Bài duyệt bằng cờ \"đăng không ảnh\" — Post.Thumbnail và OgImage để rỗng"
                    : "Bài không có ảnh đại diện kèm file — Post.Thumbnail và OgImage để rỗng");
            if (chuahaduyet.Count > 0)
                result.Actions.Add($"{chuahaduyet.Count} ảnh chưa bấm duyệt (khối {string.Join(", ", chuahaduyet.Take(5).Select(i => "#" + i.OrderNo))}) " +
                                   "vẫn được đưa sang CMS vì đã có file — chỉ ảnh \"Từ chối\" mới bị bỏ");
            if (dungCoAnh.H1DaGo > 0)
                result.Actions.Add("Gỡ H1 mở đầu thân bài vì nó lặp lại tiêu đề (trang chi tiết đã in tiêu đề bằng H1 rồi)");
            if (dungCoAnh.H1DaHa > 0)
                result.Actions.Add($"Hạ {dungCoAnh.H1DaHa} H1 trong thân bài xuống H2 — giữ nguyên nội dung, tránh hai H1 trên một trang");
            // Images whose H2Key matched no heading are left out of the HTML by the builder; they
            // are only reported here and in the warnings.
            foreach (var khop in dungCoAnh.AnhKhongKhopH2)
                result.Actions.Add($"CẢNH BÁO: ảnh khai H2Key \"{khop}\" không khớp H2 nào trong bài — ảnh này không được chèn");
            foreach (var trung in dungCoAnh.H2TrungTen)
                result.Actions.Add($"CẢNH BÁO: có hai mục H2 cùng tên \"{trung}\" — ảnh khai theo tên này dồn hết vào mục đầu tiên");
            if (result.SanitizerRemovedCount > 0)
                result.Actions.Add($"CẢNH BÁO: sanitizer cắt {result.SanitizerRemovedCount} thứ khỏi HTML — {string.Join(", ", result.SanitizerRemoved)}");

            // A dry run returns before the Post is built and before any transaction opens, so
            // nothing is inserted or updated; the PostId stays unset.
            if (model.DryRun)
            {
                var xem = ContentStoreResult<ContentPublishResultModel>.Ok(result);
                if (warning != null) xem.Warnings.Add(warning);
                xem.Warnings.Add("Đây là lượt soát thử — chưa ghi một dòng nào vào Post, UrlRecord, PostCategory, Faq hay ContentArticle.");
                if (chuahaduyet.Count > 0)
                    xem.Warnings.Add($"{chuahaduyet.Count} ảnh chưa bấm duyệt sẽ vẫn lên CMS vì đã có file — xem lại trước khi đăng.");
                foreach (var khop in dungCoAnh.AnhKhongKhopH2)
                    xem.Warnings.Add($"Ảnh khai H2Key \"{khop}\" không khớp H2 nào — sẽ không có mặt trên trang.");
                if (result.SanitizerRemovedCount > 0)
                    xem.Warnings.Add($"Sanitizer sẽ cắt {result.SanitizerRemovedCount} thứ: {string.Join(", ", result.SanitizerRemoved)}");
                return xem;
            }

            // The Faq rows and the UrlRecord are attached as navigation values of the new Post and
            // stamped individually, so the Post insert carries them with it. The message for FAQs
            // speaks of a FaqPost link table, which is not written by name here.
            var postMoi = new Post
            {
                Title = Cut(tieuDe, PostTitleMax),
                ShortDescription = Cut(moTa, PostShortDescriptionMax),
                Description = htmlSanitize.Html,
                Thumbnail = hero?.AssetUrl ?? string.Empty,
                OgImage = hero?.OgAssetUrl ?? string.Empty,
                Password = string.Empty,
                TOC = tocSanitize.Html,
                Status = trangThaiMoi,
                Visibility = PostVisibility.Public,
                IsFeatured = false,
                ValidFrom = now,
                ContentAuthorId = article.AuthorId,
                ContentCheckerId = article.CheckerId,
                Faqs = faqHopLe.Select(f => Stamped(new Lada.Framework.Data.Domains.Cms.Faq
                {
                    Name = Cut(f.Q, FaqQuestionMax),
                    AcceptedAnswer = Cut(f.A, FaqAnswerMax),
                }, actor, now)).ToList(),
                UrlRecord = Stamped(new UrlRecord
                {
                    Slug = slug,
                    MetaTitle = CatTheoSeo(tieuDe, _cmsSettings.SeoSetting?.MetaTitleLength ?? 0, PostTitleMax),
                    MetaDescription = CatTheoSeo(moTa, _cmsSettings.SeoSetting?.MetaDescriptionLength ?? 0, FaqAnswerMax),
                    MetaKeywords = Cut(article.PrimaryKeyword, UrlRecordSlugMax),
                    EntityName = "Post",
                    EntityDescription = string.Empty,
                }, actor, now),
            };
            // The Post itself is stamped last, after its child entities have been built and
            // stamped.
            Stamped(postMoi, actor, now);

            // The transaction is opened on the article repository but covers the Post,
            // PostCategory, tag, article and audit writes. Any exception rolls everything back and
            // is rethrown to the caller.
            using var tx = _articleRepo.BeginTransaction();
            try
            {
                await _postRepo.InsertAsync(postMoi);
                // Must run after the Post insert because it reads postMoi.Id; the same holds for
                // the tag rows written by GhiTag.
                await _postCategoryRepo.InsertAsync(Stamped(new PostCategory
                {
                    PostId = postMoi.Id, CategoryId = category.Id, DisplayOrder = 0,
                }, actor, now));
                await GhiTag(postMoi.Id, tenTag, actor, now);

                // Back-links from the article to the CMS. A non-zero PostId is what later blocks a
                // second publish and what ResyncImages requires.
                article.PostId = postMoi.Id;
                article.PublishedUrl = "/" + slug;
                article.PublishedAt = now;
                article.CmsCategoryId = category.Id;
                if (model.Mode == ContentPublishMode.PublishNow)
                    article.Status = ContentArticleStatus.Published;
                article.UpdatedBy = actor.UserId;
                article.UpdatedByUserName = actor.UserName ?? string.Empty;
                article.UpdatedTime = now;
                await _articleRepo.UpdateAsync(article);

                // The audit diff records counts rather than full content. UsedStatus is read after
                // the status assignment above, so it reflects the article's status as saved.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "publish_article",
                    entity: "ContentArticle", entityId: article.Id,
                    diffJson: ContentStoreJson.Serialize(new
                    {
                        Mode = model.Mode.ToString(), PostId = postMoi.Id, Status = trangThaiMoi.ToString(),
                        Slug = slug, CmsCategoryId = category.Id, CmsCategorySource = categorySource,
                        Tags = tenTag.Count, Faqs = faqHopLe.Count, Images = dungCoAnh.ImageCount,
                        SanitizerRemoved = result.SanitizerRemovedCount, UsedStatus = article.Status.ToString(),
                    }),
                    now: now));

                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }

            // Set only after a successful commit, so a thrown rollback never leaves a PostId on
            // the returned result.
            result.PostId = postMoi.Id;
            _logger.LogInformation("Bài #{ArticleId} xuất bản thành Post #{PostId} ({Status}) bởi {User}",
                article.Id, postMoi.Id, trangThaiMoi, actor.UserName);

            var ket = ContentStoreResult<ContentPublishResultModel>.Ok(result);
            if (warning != null) ket.Warnings.Add(warning);
            if (chuahaduyet.Count > 0)
                ket.Warnings.Add($"{chuahaduyet.Count} ảnh chưa bấm duyệt đã lên CMS vì có file — kiểm lại trên bài viết nếu cần.");
            foreach (var khop in dungCoAnh.AnhKhongKhopH2)
                ket.Warnings.Add($"Ảnh khai H2Key \"{khop}\" không khớp H2 nào — không có mặt trên trang.");
            if (result.SanitizerRemovedCount > 0)
                ket.Warnings.Add($"Sanitizer đã cắt {result.SanitizerRemovedCount} thứ: {string.Join(", ", result.SanitizerRemoved)}");
            return ket;
        }

        /// <summary>
        /// Repairs the hero image and inline images of an already-published Post without touching
        /// other CMS fields. It never rewrites a body that differs from both generated versions,
        /// treating that as a manual edit in the CMS.
        /// </summary>
        public async Task<ContentStoreResult<ContentPublishResyncResultModel>> ResyncImages(
            ContentPublishResyncModel model, ContentActor actor)
        {
            actor ??= new ContentActor();
            if (model == null || model.ArticleId <= 0)
                return ContentStoreResult<ContentPublishResyncResultModel>.Fail("VALIDATION_ERROR", "Thiếu ArticleId", null, null);

            // Soát thử không ghi gì; đồng bộ thật phải tuân cờ giống Publish.
            if (!model.DryRun)
            {
                var bat = IsTrue(await _appConfig.GetConfigValueAsync(PublishEnabledKey, "false"));
                if (!bat)
                    return ContentStoreResult<ContentPublishResyncResultModel>.Fail("PUBLISH_DISABLED",
                        $"Xuất bản đang tắt (AppConfig {PublishEnabledKey} = false). Soát thử vẫn chạy được.", null, null);
            }

            var article = await _articleRepo.Query()
                .Include(a => a.Images)
                .FirstOrDefaultAsync(a => a.Id == model.ArticleId);
            if (article == null)
                return ContentStoreResult<ContentPublishResyncResultModel>.Fail("ARTICLE_NOT_FOUND", $"Không có bài #{model.ArticleId}", null, null);
            // Articles that were never published are refused here and sent to the Publish path
            // instead.
            if (!article.PostId.HasValue || article.PostId.Value <= 0)
                return ContentStoreResult<ContentPublishResyncResultModel>.Fail("INVALID_TRANSITION",
                    $"Bài #{article.Id} chưa xuất bản sang CMS — dùng đường Xuất bản, không phải đồng bộ ảnh", null, null);

            var post = await _postRepo.Query().FirstOrDefaultAsync(p => p.Id == article.PostId.Value);
            if (post == null)
                return ContentStoreResult<ContentPublishResyncResultModel>.Fail("POST_NOT_FOUND",
                    $"Bài viết CMS #{article.PostId.Value} không còn (đã xoá trong CMS?)",
                    null, new Dictionary<string, object> { ["PostId"] = article.PostId.Value });

            var anhSong = (article.Images ?? new List<ContentImage>()).Where(i => !i.IsDeleted).ToList();
            var hero = ChonAnhDaiDien(anhSong);
            var trong = ChonAnhTrongBai(anhSong);

            // The body is rebuilt from the current Markdown, so an edited draft also changes both
            // generated versions and can make the live body look hand-edited.
            var noiDung = ContentLegacyPlaceholder.XoaHet(article.BodyMarkdown);
            var html = _renderer.RenderHtml(noiDung);
            var dungCoAnh = ContentPublishHtmlBuilder.Build(html, trong);
            // A second build with no images gives the body as a publish would have written it with
            // no inline images, which is the usual state before a resync.
            var dungKhongAnh = ContentPublishHtmlBuilder.Build(html, new List<ContentPublishImage>());
            var lanhCoAnh = _sanitizer.Sanitize(dungCoAnh.Html);
            var lanhKhongAnh = _sanitizer.Sanitize(dungKhongAnh.Html);
            var toc = _sanitizer.Sanitize(dungCoAnh.Toc);

            // Comparisons ignore only CRLF versus LF and surrounding whitespace; any other
            // difference counts as a different body.
            var thanHienTai = post.Description ?? string.Empty;
            var giongBanKhongAnh = HtmlGiongNhau(thanHienTai, lanhKhongAnh.Html);
            var giongBanCoAnh = HtmlGiongNhau(thanHienTai, lanhCoAnh.Html);
            // Thân bài khác cả bản không ảnh lẫn bản có ảnh do kho dựng ra → có người sửa tay trong CMS.
            var suaTay = !giongBanKhongAnh && !giongBanCoAnh;
            // True exactly when the live body matches the no-image version but not the with-image
            // version. With no inline images the two versions coincide, so the body is never
            // rewritten.
            var thanBaiDaDoi = !suaTay && !giongBanCoAnh;

            var thumbnailMoi = hero?.AssetUrl ?? string.Empty;
            var ogMoi = hero?.OgAssetUrl ?? string.Empty;
            // Without a usable hero this stays false, so existing CMS images are never cleared.
            // With a hero, a difference in either Thumbnail or OgImage triggers a rewrite of both.
            var thumbnailDaDoi = hero != null
                && (!string.Equals(post.Thumbnail ?? string.Empty, thumbnailMoi, StringComparison.Ordinal)
                 || !string.Equals(post.OgImage ?? string.Empty, ogMoi, StringComparison.Ordinal));

            var result = new ContentPublishResyncResultModel
            {
                ArticleId = article.Id, TopicCode = article.TopicCode, Title = article.Title,
                PostId = post.Id, PublishedUrl = article.PublishedUrl,
                DryRun = model.DryRun,
                Thumbnail = hero?.AssetUrl ?? post.Thumbnail ?? string.Empty,
                OgImage = hero != null ? ogMoi : post.OgImage ?? string.Empty,
                KhongCoAnh = hero == null,
                ThumbnailDaDoi = thumbnailDaDoi,
                ThanBaiDaDoi = thanBaiDaDoi,
                ThanBaiBiSuaTay = suaTay,
                ImageCount = dungCoAnh.ImageCount,
                Html = thanBaiDaDoi ? lanhCoAnh.Html : string.Empty,
                Toc = thanBaiDaDoi ? toc.Html : string.Empty,
                SanitizerRemovedCount = lanhCoAnh.RemovedCount + toc.RemovedCount,
                SanitizerRemoved = lanhCoAnh.Removed.Concat(toc.Removed.Select(r => "mục lục: " + r)).ToList(),
            };
            if (thumbnailDaDoi)
                result.Actions.Add($"Post #{post.Id}: đặt lại Thumbnail và OgImage theo ảnh đại diện trong kho");
            else if (hero == null)
                result.Actions.Add("Bài không có ảnh đại diện kèm file — giữ nguyên Thumbnail/OgImage của bài viết CMS");
            else
                result.Actions.Add("Ảnh đại diện đã khớp — không cần ghi lại");

            if (suaTay)
                result.Actions.Add($"Thân bài trong CMS đã bị sửa tay — KHÔNG ghi đè. {trong.Count} ảnh trong bài (nếu cần) " +
                                   "phải tự chèn trong CMS");
            else if (thanBaiDaDoi)
                result.Actions.Add($"Post #{post.Id}: ghi lại Description và TOC — chèn {dungCoAnh.ImageCount} ảnh vào thân bài");
            else
                result.Actions.Add("Thân bài đã có đủ ảnh — không cần ghi lại");

            foreach (var khop in dungCoAnh.AnhKhongKhopH2)
                result.Actions.Add($"CẢNH BÁO: ảnh khai H2Key \"{khop}\" không khớp H2 nào trong bài — ảnh này không được chèn");

            // Nothing to write when neither the images nor the body differ, including the case
            // where the body was hand-edited and the hero already matches.
            var khongCoGi = !thumbnailDaDoi && !thanBaiDaDoi;

            if (model.DryRun)
            {
                var ketSoatThu = ContentStoreResult<ContentPublishResyncResultModel>.Ok(result);
                ketSoatThu.Warnings.Add("Đây là lượt soát thử — chưa ghi một dòng nào vào Post.");
                if (suaTay)
                    ketSoatThu.Warnings.Add("Thân bài trong CMS khác bản do kho dựng ra (có người sửa tay) — " +
                                            "lượt đồng bộ sẽ không đụng thân bài.");
                if (khongCoGi)
                    ketSoatThu.Warnings.Add("Không có gì để đồng bộ: ảnh trong bài viết CMS đã khớp với kho.");
                if (result.SanitizerRemovedCount > 0)
                    ketSoatThu.Warnings.Add($"Sanitizer sẽ cắt {result.SanitizerRemovedCount} thứ: {string.Join(", ", result.SanitizerRemoved)}");
                return ketSoatThu;
            }

            // Không có gì để làm: bỏ qua, khỏi ghi lung tung người sửa cuối chỉ vì ai đó bấm một nút.
            if (khongCoGi)
            {
                var ketQuaKhongCoGi = ContentStoreResult<ContentPublishResyncResultModel>.Ok(result);
                ketQuaKhongCoGi.Warnings.Add("Không có gì để đồng bộ: ảnh trong bài viết CMS đã khớp với kho.");
                return ketQuaKhongCoGi;
            }

            var now = DateTimeOffset.UtcNow.ToOffset(MuiGioVn);
            // Post update and audit entry commit or roll back together; an exception is rethrown
            // after the rollback.
            using var tx = _postRepo.BeginTransaction();
            try
            {
                if (thumbnailDaDoi)
                {
                    post.Thumbnail = thumbnailMoi;
                    post.OgImage = ogMoi;
                }
                // When the body is rewritten, the TOC is replaced too, from the build that
                // includes images.
                if (thanBaiDaDoi)
                {
                    post.Description = lanhCoAnh.Html;
                    post.TOC = toc.Html;
                }
                post.UpdatedBy = actor.UserId;
                post.UpdatedByUserName = actor.UserName ?? string.Empty;
                post.UpdatedTime = now;
                await _postRepo.UpdateAsync(post);

                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "resync_images",
                    entity: "ContentArticle", entityId: article.Id,
                    diffJson: ContentStoreJson.Serialize(new
                    {
                        PostId = post.Id, ThumbnailDaDoi = thumbnailDaDoi, ThanBaiDaDoi = thanBaiDaDoi,
                        ThanBaiBiSuaTay = suaTay,
                        ImageCount = dungCoAnh.ImageCount, Thumbnail = thumbnailMoi, OgImage = ogMoi,
                    }),
                    now: now));
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }

            _logger.LogInformation(
                "Đồng bộ lại ảnh bài #{ArticleId} sang Post #{PostId} (ảnh đại diện: {Thumb}, thân bài: {Than}) bởi {User}",
                article.Id, post.Id, thumbnailDaDoi, thanBaiDaDoi, actor.UserName);

            var ketQua = ContentStoreResult<ContentPublishResyncResultModel>.Ok(result);
            if (suaTay)
                ketQua.Warnings.Add("Thân bài trong CMS khác bản do kho dựng ra (có người sửa tay) — lượt này chỉ cập nhật ảnh đại diện.");
            // Sanitizer removals are reported only when the sanitized body was actually written.
            if (result.SanitizerRemovedCount > 0 && thanBaiDaDoi)
                ketQua.Warnings.Add($"Sanitizer đã cắt {result.SanitizerRemovedCount} thứ: {string.Join(", ", result.SanitizerRemoved)}");
            return ketQua;
        }

        /// <summary>
        /// Promotes articles left Approved after a PendingPublish once their linked Post is
        /// Published in the CMS, and records one audit entry per article. All promotions share one
        /// transaction, so a failure on any article rolls back every change in the run.
        /// </summary>
        public async Task<ContentPublishSyncResultModel> SyncPublishedStatus()
        {
            var model = new ContentPublishSyncResultModel();

            // An inner join on PostId, so articles whose Post no longer exists are skipped rather
            // than reported.
            var nhap = await _articleRepo.Query()
                .Join(_postRepo.Query(), a => a.PostId, p => (int?)p.Id,
                      (a, p) => new { a, p })
                .Where(x => x.a.PostId != null
                         && x.a.Status == ContentArticleStatus.Approved
                         && x.p.Status == PostStatus.Published)
                .Select(x => x.a)
                .ToListAsync();
            model.Checked = nhap.Count;
            // With nothing to promote, the method returns before opening a transaction; Updated
            // stays at its default.
            if (nhap.Count == 0) return model;

            var now = DateTimeOffset.UtcNow.ToOffset(MuiGioVn);
            // A fixed system actor with UserId 0 is stamped on every row this job changes.
            var actor = new ContentActor
            {
                UserId = 0,
                UserName = "hệ thống",
                Client = "job:content-store-sync-published",
            };

            using var tx = _articleRepo.BeginTransaction();
            try
            {
                foreach (var a in nhap)
                {
                    var truoc = a.Status;
                    a.Status = ContentArticleStatus.Published;
                    a.UpdatedBy = actor.UserId;
                    a.UpdatedByUserName = actor.UserName;
                    a.UpdatedTime = now;
                    await _articleRepo.UpdateAsync(a);

                    await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(actor, "sync_published_status",
                        entity: "ContentArticle", entityId: a.Id,
                        diffJson: ContentStoreJson.Serialize(new
                        {
                            From = truoc.ToString(), To = ContentArticleStatus.Published.ToString(),
                            PostId = a.PostId, Lý = "Post đã ở trạng thái Đã đăng trong CMS",
                        }),
                        now: now));

                    model.ArticleIds.Add(a.Id);
                }
                await tx.CommitAsync();
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }

            // Updated equals Checked after a successful commit, because every selected article is
            // promoted.
            model.Updated = model.ArticleIds.Count;

            _logger.LogInformation("Đồng bộ trạng thái đăng: {Updated}/{Checked} bài chuyển sang Đã đăng",
                model.Updated, model.Checked);
            return model;
        }

        /// <summary>
        /// The configured default id is parsed leniently: a missing or non-numeric value leaves it
        /// at 0, so no category is flagged IsDefault unless one has Id 0.
        /// </summary>
        public async Task<List<ContentPublishCategoryItem>> Categories()
        {
            int.TryParse((await _appConfig.GetConfigValueAsync(DefaultCategoryKey, string.Empty) ?? string.Empty)
                .Trim(), out var macDinh);

            return await _categoryRepo.Query()
                .Where(c => c.ContentType == Lada.Framework.Data.Enums.ContentType.Article)
                .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name)
                .Select(c => new ContentPublishCategoryItem
                {
                    Id = c.Id, Name = c.Name, IsDefault = c.Id == macDinh,
                    ContentCategoryCode = c.ContentCategoryCode,
                }).ToListAsync();
        }

        /// <summary>
        /// Ảnh dùng được nếu chưa bị từ chối và đã có file trong kho.
        /// </summary>
        private static bool DungDuocKhiDang(ContentImage anh)
            => anh != null && anh.Status != ContentImageStatus.Rejected && !string.IsNullOrWhiteSpace(anh.AssetUrl);

        /// <summary>
        /// Used only by ResyncImages to decide whether the live body matches a generated version.
        /// </summary>
        private static bool HtmlGiongNhau(string a, string b)
            => string.Equals(ChuanHoaXuongDong(a), ChuanHoaXuongDong(b), StringComparison.Ordinal);

        private static string ChuanHoaXuongDong(string html)
            => (html ?? string.Empty).Replace("\r\n", "\n").Trim();

        /// <summary>
        /// The first matching Banner wins, so image order decides the hero when several are usable.
        /// </summary>
        private static ContentImage ChonAnhDaiDien(IEnumerable<ContentImage> anhSong)
            => anhSong.FirstOrDefault(i => i.Role == ContentImageRole.Banner && DungDuocKhiDang(i));

        /// <summary>
        /// Inline images marked Drop are excluded, and captions go through the same XoaHet pass as
        /// the body text.
        /// </summary>
        private static List<ContentPublishImage> ChonAnhTrongBai(IEnumerable<ContentImage> anhSong)
            => anhSong
                .Where(i => i.Role == ContentImageRole.Inline && i.Decision != ContentImageDecision.Drop && DungDuocKhiDang(i))
                .Select(i => new ContentPublishImage
                {
                    H2Key = i.H2Key,
                    AssetUrl = i.AssetUrl,
                    CaptionAlt = ContentLegacyPlaceholder.XoaHet(i.CaptionAlt ?? string.Empty),
                    OrderNo = i.OrderNo,
                }).ToList();

        /// <summary>
        /// Resolution order: the id from the request or the article, then the content branch code,
        /// then the AppConfig default. The source string names which one applied and is shown in
        /// actions and the audit log. For example, no id and code " hc " becomes "HC"; if no
        /// category has that code and the config holds "12", category 12 is loaded.
        /// </summary>
        private async Task<(Lada.Framework.Data.Domains.Cms.Category category, string source, (string code, string message)? error)> ResolveCategory(
            int? tuBai, string maNhanhNoiDung)
        {
            var id = tuBai ?? 0;
            var nguon = "chọn trên bài";
            if (id <= 0)
            {
                var ma = (maNhanhNoiDung ?? string.Empty).Trim().ToUpperInvariant();
                if (ma.Length > 0)
                {
                    // A code match is returned as soon as it is found, without the existence check
                    // below that the id paths go through.
                    var theoMa = await _categoryRepo.Query().FirstOrDefaultAsync(c => c.ContentCategoryCode == ma);
                    if (theoMa != null)
                        return (theoMa, $"khớp mã nhánh nội dung \"{ma}\"", null);
                }

                nguon = $"AppConfig {DefaultCategoryKey}";
                var giaTri = await _appConfig.GetConfigValueAsync(DefaultCategoryKey, string.Empty);
                // A missing, non-numeric, zero or negative default is an error, naming the branch
                // code and the raw config value.
                if (!int.TryParse((giaTri ?? string.Empty).Trim(), out id) || id <= 0)
                    return (null, nguon, ("CATEGORY_NOT_RESOLVED",
                        $"Bài chưa chọn danh mục CMS, mã nhánh \"{maNhanhNoiDung}\" không khớp danh mục nào, " +
                        $"và {DefaultCategoryKey} chưa đặt giá trị hợp lệ (\"{giaTri}\")"));
            }

            // Both the explicit id and the configured default must still exist in the category
            // table.
            var category = await _categoryRepo.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (category == null)
                return (null, nguon, ("CATEGORY_NOT_RESOLVED", $"Danh mục CMS #{id} ({nguon}) không tồn tại hoặc đã xoá"));
            return (category, nguon, null);
        }

        /// <summary>
        /// The primary keyword comes first, then the secondary keywords, so tag display order
        /// follows that order. Each name is lowercased, trimmed and cut to the tag column, and
        /// empties and exact duplicates after that are dropped. For example "Thuế" plus ["thuế", "
        /// "] yields just ["thuế"].
        /// </summary>
        private static List<string> GomTenTag(ContentArticle article)
        {
            var tuKhoa = new List<string> { article.PrimaryKeyword ?? string.Empty };
            tuKhoa.AddRange(ContentStoreJson.DeserializeStringList(article.SecondaryKeywordsJson));

            var tenTag = new List<string>();
            foreach (var tu in tuKhoa)
            {
                var ten = Cut((tu ?? string.Empty).ToLowerInvariant(), TagNameMax);
                if (ten.Length != 0 && !tenTag.Contains(ten, StringComparer.Ordinal))
                    tenTag.Add(ten);
            }
            return tenTag;
        }

        /// <summary>
        /// Reuses existing tags by name and creates missing ones, each with its own UrlRecord. It
        /// links every tag to the Post with DisplayOrder 0, 1, 2… in list order. It runs inside
        /// Publish's transaction.
        /// </summary>
        private async Task GhiTag(int postId, List<string> tenTag, ContentActor actor, DateTimeOffset now)
        {
            if (tenTag == null || tenTag.Count == 0) return;

            // One query loads all existing tags with these names; new tags are appended to the
            // same list so later names in the loop can find them.
            var daCo = await _tagRepo.Query().Where(t => tenTag.Contains(t.Name)).ToListAsync();
            var thuTu = 0;
            foreach (var ten in tenTag)
            {
                // The in-memory match ignores case, unlike the exact-name query above; names are
                // already lowercase, so an existing tag stored with different casing may only
                // match here if the database query returned it.
                var tag = daCo.FirstOrDefault(t => string.Equals(t.Name, ten, StringComparison.OrdinalIgnoreCase));
                if (tag == null)
                {
                    // A new tag gets a slug that is unused at the moment of the check, and is
                    // inserted before the PostTag row because that row reads tag.Id.
                    tag = Stamped(new Tag { Name = ten, Description = string.Empty }, actor, now);
                    tag.UrlRecord = Stamped(new UrlRecord
                    {
                        Slug = await SlugTagChuaDung(ten),
                        MetaTitle = ten,
                        MetaDescription = ten,
                        MetaKeywords = string.Empty,
                        EntityName = "Tag",
                        EntityDescription = string.Empty,
                    }, actor, now);
                    await _tagRepo.InsertAsync(tag);
                    daCo.Add(tag);
                }

                await _postTagRepo.InsertAsync(Stamped(new PostTag
                {
                    PostId = postId, TagId = tag.Id, DisplayOrder = thuTu++,
                }, actor, now));
            }
        }

        /// <summary>
        /// Tries the normalized name, then name-1, name-2 and so on. If the name and name-1 through
        /// name-99 are all taken, it returns the name with a GUID suffix without checking it. An
        /// empty normalized name becomes "tag". QueryAll means soft-deleted records also block a
        /// slug.
        /// </summary>
        private async Task<string> SlugTagChuaDung(string ten)
        {
            var goc = Cut(Lada.Framework.Infrastructures.Helpers.StringHelper.NormalizeUrl(ten), UrlRecordSlugMax);
            if (goc.Length == 0) goc = "tag";

            var slug = goc;
            var dem = 1;
            while (await _urlRecordRepo.QueryAll().AnyAsync(u => u.Slug == slug))
            {
                slug = Cut($"{goc}-{dem++}", UrlRecordSlugMax);
                if (dem > 100)
                    return Cut($"{goc}-{Guid.NewGuid():N}", UrlRecordSlugMax);
            }
            return slug;
        }

        /// <summary>
        /// Word-based trimming to the SEO length happens first, then the hard column cut. A
        /// seoLength of 0 or less skips the first step.
        /// </summary>
        private static string CatTheoSeo(string text, int seoLength, int columnMax)
        {
            var ketQua = text ?? string.Empty;
            if (seoLength > 0)
                ketQua = Lada.Framework.Infrastructures.Helpers.StringHelper.CutWordByLength(ketQua, seoLength);
            return Cut(ketQua, columnMax);
        }

        /// <summary>
        /// Always trims, even when no truncation is needed. Null becomes empty, and "  abc  " with
        /// max 2 becomes "ab".
        /// </summary>
        private static string Cut(string text, int max)
        {
            var gon = (text ?? string.Empty).Trim();
            return gon.Length > max ? gon.Substring(0, max) : gon;
        }

        /// <summary>
        /// Returns the same entity so stamping can be written inline inside object initializers and
        /// insert calls.
        /// </summary>
        private static T Stamped<T>(T entity, ContentActor actor, DateTimeOffset now)
            where T : Lada.Framework.Data.Domains.BaseEntities.BaseEntity
        {
            ContentActorExtensions.Stamp(entity, actor, now);
            return entity;
        }

        /// <summary>
        /// Accepts only "true" in any case or "1" after trimming; "yes", "on" and null all count as
        /// false.
        /// </summary>
        private static bool IsTrue(string value)
        {
            var giaTri = (value ?? string.Empty).Trim();
            return string.Equals(giaTri, "true", StringComparison.OrdinalIgnoreCase) || giaTri == "1";
        }

        /// <summary>
        /// Shorthand for Publish failures that carry no per-issue list, only an optional extra-data
        /// dictionary.
        /// </summary>
        private static ContentStoreResult<ContentPublishResultModel> Fail(string code, string message,
            Dictionary<string, object> extra = null)
            => ContentStoreResult<ContentPublishResultModel>.Fail(code, message, null, extra);
    }
}

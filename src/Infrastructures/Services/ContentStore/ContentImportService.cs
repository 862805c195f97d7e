/*
 * Imports batches of markdown files as draft articles, either from uploaded file objects or from
 * the top level of a folder on the API host; the folder path only reads files and then hands them
 * to Import. Import sorts the files and gives each one a result row, rejects files that are not
 * .md or do not parse, and works out which topic codes do not exist yet. A real run then creates
 * the missing topics and one draft per valid file, and writes one audit entry. A dry run instead
 * checks form and slug without writing anything. One file's failure only marks its own row, but a
 * failed topic creation or a folder-level check fails the whole run.
 */
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    #region File nhập

    /// <summary>
    /// Một file markdown gửi lên: tên file và nội dung văn bản
    /// </summary>
    public class ContentImportFile
    {
        public string FileName { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
    }

    #endregion

    #region Service nhập hàng loạt

    /// <summary>
    /// Triển khai <see cref="IContentImportService"/>.
    ///
    /// <para>
    /// Mỗi file được xử lý riêng: file lỗi được ghi vào kết quả kèm lý do, các file còn lại vẫn được nhập.
    /// </para>
    ///
    /// <para>
    /// Trình tự mỗi lượt nhập:
    /// </para>
    /// <list type="number">
    ///     <item><description><see cref="IMarkdownDraftParser.Parse"/>
    ///         biến file thành payload bài viết. Có lỗi cấu trúc → file đó thất bại, ghi lý do.</description></item>
    ///     <item><description><see cref="IContentTopicService.Create"/> cho các TopicCode chưa có trong ContentTopic.
    ///         Đề đã tồn tại thì bỏ qua.</description></item>
    ///     <item><description><see cref="IContentArticleService.CreateDraft"/> biến payload thành ContentArticle Draft.</description></item>
    /// </list>
    ///
    /// <para>
    /// Dry_run = <c>true</c> parse, kiểm tra, trả kết quả mà không ghi gì.
    /// </para>
    /// </summary>
    public class ContentImportService : IContentImportService
    {
        #region Cấu hình

        /// <summary>
        /// Đuôi file markdown duy nhất được nhận.
        /// </summary>
        public const string MarkdownExtension = ".md";

        /// <summary>
        /// Số file tối đa trong một lượt nhập.
        /// </summary>
        public const int MaxFilesPerRun = 60;

        /// <summary>
        /// Parse file markdown → payload bài viết.
        /// </summary>
        private readonly IMarkdownDraftParser _parser;

        /// <summary>
        /// Tạo bài nháp từ payload, kiểm tra form và slug khi chạy thử.
        /// </summary>
        private readonly IContentArticleService _articleService;

        /// <summary>
        /// Tạo đề bài khi file nhập một TopicCode mới.
        /// </summary>                
        private readonly IContentTopicService _topicService;

        /// <summary>
        /// Read-only here: used to find which topic codes already exist.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.ContentStore.ContentTopic> _topicRepo;
        
        /// <summary>
        /// Receives one audit entry per non-dry run.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.ContentStore.ContentAuditLog> _auditRepo;
        
        private readonly Microsoft.Extensions.Logging.ILogger<ContentImportService> _logger;

        #endregion

        #region Ctor

        public ContentImportService(
            IMarkdownDraftParser parser,
            IContentArticleService articleService,
            IContentTopicService topicService,
            IRepository<Lada.Framework.Data.Domains.ContentStore.ContentTopic> topicRepo,
            IRepository<Lada.Framework.Data.Domains.ContentStore.ContentAuditLog> auditRepo,
            Microsoft.Extensions.Logging.ILogger<ContentImportService> logger)
        {
            _parser = parser;
            _articleService = articleService;
            _topicService = topicService;
            _topicRepo = topicRepo;
            _auditRepo = auditRepo;
            _logger = logger;
        }
        #endregion

        #region Nhập

        #region Nhập danh sách file

        /// <inheritdoc />
        public async System.Threading.Tasks.Task<ContentStoreResult<ContentImportResultModel>> Import(
            System.Collections.Generic.IEnumerable<ContentImportFile> files,
            ContentActor actor,
            bool dryRun = false)
        {
            // A null actor becomes a default ContentActor, so topic creation, draft creation and
            // the audit entry always get an actor.
            actor = actor ?? new ContentActor();

            // ========================================================
            // Bước 1, lọc và sắp xếp file
            // ========================================================
            var list = (files ?? System.Linq.Enumerable.Empty<ContentImportFile>())
                .Where(f => f != null).OrderBy(f => f.FileName, System.StringComparer.OrdinalIgnoreCase).ToList();

            // Nulls are dropped and the rest are sorted by name, ignoring case, before this check.
            // Rows therefore come out in a stable order, and a null or all-null input fails here
            // before any parsing.
            if (list.Count == 0)
                return ContentStoreResult<ContentImportResultModel>.Fail("VALIDATION_ERROR", "Không có file nào để nhập");

            // The limit counts files left after dropping nulls, so 61 entries with one null still
            // pass.
            if (list.Count > MaxFilesPerRun)
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "PAYLOAD_TOO_LARGE",
                    $"Một lượt nhập tối đa {MaxFilesPerRun} file, lượt này có {list.Count}");

            var result = new ContentImportResultModel();

            // ========================================================
            // Bước 2, parse từng file, ghi nhận file lỗi
            // ========================================================
            var parsed = new System.Collections.Generic.List<(ContentImportFile File, MarkdownDraftParseResult Parse, ContentImportFileResultModel Row)>();

            // Every file gets a row before it is checked, so rejected files still show in the
            // result. Only files that pass both checks go on to the parsed list.
            foreach (var file in list)
            {
                var row = new ContentImportFileResultModel { FileName = file.FileName };
                result.Files.Add(row);

                // Compared ignoring case, so "Intro.MD" is accepted.
                if (!file.FileName.EndsWith(MarkdownExtension, System.StringComparison.OrdinalIgnoreCase))
                {
                    Fail(row, "VALIDATION_ERROR", "Chỉ nhận file " + MarkdownExtension);
                    continue;
                }

                var parse = _parser.Parse(file.FileName, file.Content, null);
                // TopicCode and Slug are copied before the validity check, so a row that fails
                // parsing still shows what the parser found.
                row.TopicCode = parse.Header.TopicCode;
                row.Slug = parse.Article.Slug;

                // Parser warnings are kept even when the file then fails on errors.
                row.Warnings.AddRange(parse.Validation.Warnings.Select(w => w.ToString()));

                if (!parse.IsValid)
                {
                    Fail(row, "VALIDATION_ERROR",
                        $"Đọc file thất bại: {parse.Validation.Errors.Count} lỗi cấu trúc");
                    // The structural errors follow the summary message, so the row shows both the
                    // error count and each error.
                    row.Errors.AddRange(parse.Validation.Errors.Select(ToIssueModel));
                    continue;
                }

                parsed.Add((file, parse, row));
            }

            // ========================================================
            // Bước 3, tìm các TopicCode đang thiếu và tạo đề
            // ========================================================
            var missing = await FindMissingTopics(parsed.Select(p => p.Parse).ToList());

            // Missing topics are computed in dry runs too, because FillDryRun uses the list to say
            // whether a topic would be created. Only a real run calls Create, once, with all
            // missing topics at the same time.
            if (!dryRun && missing.Count > 0)
            {
                var topicResult = await _topicService.Create(missing, actor);
                // If creation fails as a whole, the run returns a failure and no article is
                // created. Topics that are rejected one at a time only add warnings, and drafts
                // for those files are still attempted.
                if (topicResult.Success && topicResult.Data != null)
                {
                    result.CreatedTopicCodes.AddRange(topicResult.Data.Created.Select(t => t.TopicCode));

                    // Đề bị từ chối: ghi cảnh báo vào các file dùng đề đó.
                    foreach (var rejected in topicResult.Data.Rejected)
                        foreach (var row in parsed.Where(p => Same(p.Parse.Header.TopicCode, rejected.TopicCode)).Select(p => p.Row))
                            row.Warnings.Add("Không tạo được đề " + rejected.TopicCode + ": " + rejected.Reason);
                }
                else
                {
                    // The rows built so far are thrown away; the caller only gets the error code
                    // and the message from topic creation.
                    return ContentStoreResult<ContentImportResultModel>.Fail(
                        topicResult.ErrorCode ?? "VALIDATION_ERROR",
                        "Không tạo được đề bài cho lượt nhập: " + topicResult.Message);
                }
            }

            // ========================================================
            // Bước 4, tạo bài -  mỗi file một CreateDraft riêng.
            // ========================================================
            foreach (var (file, parse, row) in parsed)
            {
                // A dry run checks each valid file through FillDryRun and skips draft creation.
                if (dryRun)
                {
                    await FillDryRun(row, parse, missing);
                    continue;
                }

                // One call per file, so one file's failure never stops the next file. Service
                // warnings are copied whether or not the call succeeds.
                var created = await _articleService.CreateDraft(parse.Article, actor);
                row.Warnings.AddRange(created.Warnings);

                if (!created.Success)
                {
                    // The service's error code and message replace the row's values, and the
                    // service's detailed errors are added after them.
                    Fail(row, created.ErrorCode, created.Message);
                    row.Errors.AddRange(created.Errors.Select(ToIssueModel));

                    // Lấy slug gợi ý nếu service trả về.
                    if (created.Extra.TryGetValue("Suggestion", out var suggestion))
                        row.SlugSuggestion = suggestion as string;
                    continue;
                }

                row.Success = true;
                // On success the service is expected to return Data; the null-forgiving operator
                // assumes it.
                row.ArticleId = created.Data!.ArticleId;
                row.Status = created.Data.Status;
                row.StatusStr = created.Data.StatusStr;
                row.ImageCounts = created.Data.ImageCounts;
                _logger.LogInformation("Nhập {FileName} → bài #{ArticleId} ({TopicCode}), {Warnings} cảnh báo",
                    file.FileName, row.ArticleId, row.TopicCode, row.Warnings.Count);
            }

            // Both counts cover every row, including files rejected for their extension or for
            // parsing. In a dry run, success is the value FillDryRun set.
            result.SuccessCount = result.Files.Count(f => f.Success);
            result.FailedCount = result.Files.Count(f => !f.Success);

            // Audit: ghi 1 dòng cho cả lượt nhập.
            if (!dryRun)
            {
                // Written once per real run, even when every file failed. It records counts and
                // created topic codes, not the individual articles.
                await _auditRepo.InsertAsync(ContentAuditLogFactory.Create(
                    actor,
                    "import_markdown",
                    "ContentArticle",
                    null,
                    ContentStoreJson.Serialize(new
                    {
                        result.TotalCount,
                        result.SuccessCount,
                        result.FailedCount,
                        result.CreatedTopicCodes
                    }),
                    System.DateTimeOffset.UtcNow));
            }

            // A dry run says nothing was written; a real run reports successes out of the total.
            string message = dryRun
                ? $"Soát {result.TotalCount} file, {result.FailedCount} file có lỗi cấu trúc (chưa ghi gì)"
                : $"Nhập {result.SuccessCount}/{result.TotalCount} file thành công";

            return ContentStoreResult<ContentImportResultModel>.Ok(result, null, message);
        }
        #endregion

        #region Nhập thư mục

        /// <inheritdoc />
        public async System.Threading.Tasks.Task<ContentStoreResult<ContentImportResultModel>> ImportFolder(
            ContentImportFolderModel model,
            ContentActor actor)
        {
            // Null models and blank paths are rejected before any file-system call.
            if (model == null || string.IsNullOrWhiteSpace(model.Path))
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "VALIDATION_ERROR", "Thiếu đường dẫn thư mục");

            string requested = model.Path.Trim();

            // Phải là đường dẫn tuyệt đối và không chứa ký tự đại diện.
            if (requested.IndexOfAny(new[] { '*', '?' }) >= 0 || !System.IO.Path.IsPathFullyQualified(requested))
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "VALIDATION_ERROR",
                    "Đường dẫn phải là đường dẫn tuyệt đối tới một thư mục, không chứa ký tự đại diện");

            // GetFullPath normalizes the absolute path, for example collapsing ".." segments. Only
            // the listed exception types are turned into a validation failure; any other exception
            // propagates to the caller.
            string full;
            try { full = System.IO.Path.GetFullPath(requested); }
            catch (System.Exception ex) when (ex is System.ArgumentException
                                              || ex is System.NotSupportedException
                                              || ex is System.IO.PathTooLongException)
            {
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "VALIDATION_ERROR", "Đường dẫn không hợp lệ");
            }

            // The existence check runs on the machine hosting the API, and the message quotes the
            // resolved path.
            if (!System.IO.Directory.Exists(full))
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "VALIDATION_ERROR",
                    "Không có thư mục \"" + full + "\" trên máy chạy API");

            // Chỉ đọc file .md ở tầng trên cùng, không đọc thư mục con.
            var files = System.IO.Directory.EnumerateFiles(full, "*" + MarkdownExtension, System.IO.SearchOption.TopDirectoryOnly)
                                     .OrderBy(p => p, System.StringComparer.OrdinalIgnoreCase)
                                     .ToList();

            // Only .md files in the folder itself are listed, sorted ignoring case; subfolders are
            // not read.
            if (files.Count == 0)
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "VALIDATION_ERROR",
                    $"Thư mục \"{full}\" không có file {MarkdownExtension} nào");

            // The count limit is checked before any file content is read.
            if (files.Count > MaxFilesPerRun)
                return ContentStoreResult<ContentImportResultModel>.Fail(
                    "PAYLOAD_TOO_LARGE",
                    $"Thư mục có {files.Count} file, một lượt tối đa {MaxFilesPerRun}");

            var list = new System.Collections.Generic.List<ContentImportFile>();
            foreach (var path in files)
            {
                // Each file's size on disk is checked before it is read. One oversized file fails
                // the whole folder, unlike Import, which fails only that file's row.
                var info = new System.IO.FileInfo(path);
                // The limit is a byte count on disk, compared before the text is decoded.
                if (info.Length > 524288L)
                    return ContentStoreResult<ContentImportResultModel>.Fail(
                        "PAYLOAD_TOO_LARGE",
                        $"File \"{info.Name}\" nặng {info.Length:N0} byte, vượt giới hạn "
                        + $"{524288:N0}");

                // FileName is only the file's name without its directory, so Import's rows and
                // extension check use the bare name.
                list.Add(new ContentImportFile
                {
                    FileName = info.Name,
                    Content = await System.IO.File.ReadAllTextAsync(path)
                });
            }

            _logger.LogInformation("Nhập thư mục {Path}: {Count} file (dryRun = {DryRun})", full, list.Count, model.DryRun);
            // The files go through Import, so Import's sorting, count limit and per-file handling
            // apply again.
            return await Import(list, actor, model.DryRun);
        }

        #endregion

        #endregion

        #region Nội bộ

        /// <summary>
        /// Tìm các TopicCode trong lượt nhập mà chưa có trong <c>ContentTopic</c> → là đề bài sẽ phát sinh.
        /// Chỉ đọc, không ghi gì.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<ContentTopicModel>> FindMissingTopics(
            System.Collections.Generic.List<MarkdownDraftParseResult> parses)
        {
            // Empty codes are skipped. If no file carries a code, the method returns an empty list
            // without querying.
            var codes = parses.Select(p => p.Header.TopicCode).Where(code => !string.IsNullOrEmpty(code)).Distinct().ToList();
            if (codes.Count == 0) return new System.Collections.Generic.List<ContentTopicModel>();

            // Các mã đã có trong hệ thống — một truy vấn duy nhất.
            var existing = await _topicRepo.Query().Where(t => codes.Contains(t.TopicCode)).Select(t => t.TopicCode).ToListAsync();
            // Existing codes are matched ignoring case, so a stored "ab1" counts as present for a
            // file that uses "AB1".
            var have = new System.Collections.Generic.HashSet<string>(existing, System.StringComparer.OrdinalIgnoreCase);

            // Mỗi mã chỉ tạo một đề, lấy thông tin từ file đầu tiên chứa mã đó.
            var missing = new System.Collections.Generic.List<ContentTopicModel>();
            // Each missing code is emitted only once. Its details come from the first parse
            // carrying it, in sorted file order: if "a.md" and "b.md" both use a new "T1", the
            // topic takes its title and category from "a.md".
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var parse in parses)
            {
                if (string.IsNullOrEmpty(parse.Header.TopicCode) || have.Contains(parse.Header.TopicCode)) continue;
                if (!seen.Add(parse.Header.TopicCode)) continue;

                missing.Add(new ContentTopicModel
                {
                    TopicCode = parse.Header.TopicCode,
                    CategoryL2 = parse.Header.CategoryL2,
                    Title = parse.Article.Title,
                    PageType = parse.Header.PageType,
                    Notes = "Tạo tự động khi nhập file " + parse.FileName
                });
            }

            return missing;
        }        

        /// <summary>
        /// Chạy thử cho một file: kiểm tra payload như <c>CreateDraft</c> và kiểm tra slug, không ghi gì.
        /// </summary>
        private async System.Threading.Tasks.Task FillDryRun(
            ContentImportFileResultModel row,
            MarkdownDraftParseResult parse,
            System.Collections.Generic.List<ContentTopicModel> missing)
        {
            // A form failure marks the row failed, and the slug is not checked.
            var form = _articleService.CheckForm(parse.Article);
            if (!form.IsValid)
            {
                Fail(row, "VALIDATION_ERROR", "Payload không hợp lệ — CreateDraft sẽ từ chối file này");
                row.Errors.AddRange(form.Errors.Select(ToIssueModel));
                return;
            }

            // The row counts as a success before the slug check. A taken slug only adds a warning
            // and a suggestion.
            row.Success = true;

            // Only shows whether the topic is among the missing ones; a dry run cannot tell
            // whether topic creation would reject it.
            bool willCreateTopic = missing.Any(m => Same(m.TopicCode, parse.Header.TopicCode));
            var slug = await _articleService.CheckSlug(parse.Article.Slug);
            if (!slug.Available)
            {
                row.SlugSuggestion = slug.Suggestion;
                row.Warnings.Add($"Slug \"{parse.Article.Slug}\" đã bị {slug.TakenBy ?? "chiếm"} — gợi ý \"{slug.Suggestion}\"");
            }

            row.Message = willCreateTopic
                ? "Sẽ tạo đề " + parse.Header.TopicCode + " rồi tạo bài"
                : "Đề " + parse.Header.TopicCode + " đã có, sẽ tạo bài";
        }

        /// <summary>
        /// Compares ignoring case; two nulls are equal.
        /// </summary>
        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);
        }        

        /// <summary>
        /// Sets only the status fields; callers add detailed errors to the row afterwards.
        /// </summary>
        private static void Fail(ContentImportFileResultModel row, string code, string message)
        {
            row.Success = false;
            row.ErrorCode = code;
            row.Message = message;
        }

        /// <summary>
        /// Copies the four issue fields into the result model.
        /// </summary>
        private static ContentStoreIssueModel ToIssueModel(ContentStoreIssue issue)
        {
            return new ContentStoreIssueModel
            {
                Rule = issue.Rule,
                Field = issue.Field,
                Position = issue.Position,
                Message = issue.Message
            };
        }

        #endregion
    }

    #endregion
}

/*
 * Validates article form models, checks and suggests slugs against both the article table and the
 * URL record table, and reads one article's full detail. GetById and GetByTopicCode share
 * DetailQuery, which loads the article read-only with its topic, author, checker and images. They
 * then fetch the image kit snapshot and pass both to BuildDetail. BuildDetail decodes the JSON
 * text columns and adds a composed prompt and frame data to each image. CheckForm is a pure static
 * check that never touches the database, while the slug helpers query both tables. The length
 * limits below are shared by the validator and by Truncate.
 */
using System.Text;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

#region Content article service

/// <summary>
/// Nghiệp vụ soạn bài viết mới (1 topic): CreateDraft + đọc chi tiết bài (GetById/GetByTopicCode).
/// Kiểm tra/gợi ý slug ở CẢ ContentArticle.Slug lẫn UrlRecord.Slug.
/// </summary>
public partial class ContentArticleService : IContentArticleService
{
    #region Hằng số

    // Giới hạn độ dài cột — dùng chung cho form-validator (ValidateForm) và Truncate
    private const int SlugMaxLength = 200;
    private const int TitleMaxLength = 200;
    private const int MetaDescriptionMaxLength = 320;
    private const int PrimaryKeywordMaxLength = 300;
    private const int CtaMaxLength = 1000;
    private const int DraftedByMaxLength = 100;

    /// <summary>
    /// Applied to each alternate title on its own, not to the two titles combined.
    /// </summary>
    private const int AltTitleMaxLength = 500;
    private const int ImageH2KeyMaxLength = 200;
    private const int ImageCaptionAltMaxLength = 500;
    private const int ImageNoneReasonMaxLength = 500;
    private const int ImageStyleBaseVersionMaxLength = 50;
    /// <summary>
    /// FrameCode and Lane are measured after trimming, so surrounding spaces do not count toward
    /// the 4-character and 1-character limits.
    /// </summary>
    private const int ImageFrameCodeMaxLength = 4;
    private const int ImageAssetUrlMaxLength = 500;
    private const int ImageLaneMaxLength = 1;

    /// <summary>
    /// Number of numbered candidates SuggestSlug tries; with 20 it checks the suffixes -2 through
    /// -21.
    /// </summary>
    private const int SlugSuggestionTries = 20;

    private const string FormatHtml = "html";
    private const string FormatMarkdown = "markdown";

    private const string TopicCodeUniqueIndex = "UX_ContentArticle_TopicCode";
    private const string SlugUniqueIndex = "UX_ContentArticle_Slug";

    #endregion Hằng số

    #region Khai báo dependencies

    private readonly IRepository<ContentArticle> _articleRepo;

    private readonly IRepository<ContentTopic> _topicRepo;

    private readonly IRepository<ContentImage> _imageRepo;

    private readonly IRepository<ContentArticleVersion> _versionRepo;

    private readonly IRepository<ContentAuthor> _authorRepo;

    private readonly IRepository<ContentAuditLog> _auditRepo;

    private readonly IRepository<UrlRecord> _urlRecordRepo;

    private readonly IContentGateService _gate;

    private readonly ISelfScoreValidator _scoreValidator;

    private readonly IImageSpecValidator _imageValidator;

    private readonly IMarkdownRenderer _renderer;

    private readonly IPublishPreconditionChecker _publishChecker;

    private readonly IContentImageKitService _imageKit;

    private readonly ILogger<ContentArticleService> _logger;

    #endregion Khai báo dependencies

    #region Constructor (DI)

    /// <summary>
    /// Only assigns the injected dependencies to fields; none of them is checked or called here.
    /// </summary>
    public ContentArticleService(
        IRepository<ContentArticle> articleRepo,
        IRepository<ContentTopic> topicRepo,
        IRepository<ContentImage> imageRepo,
        IRepository<ContentArticleVersion> versionRepo,
        IRepository<ContentAuthor> authorRepo,
        IRepository<ContentAuditLog> auditRepo,
        IRepository<UrlRecord> urlRecordRepo,
        IContentGateService gate,
        ISelfScoreValidator scoreValidator,
        IImageSpecValidator imageValidator,
        IMarkdownRenderer renderer,
        IPublishPreconditionChecker publishChecker,
        IContentImageKitService imageKit,
        ILogger<ContentArticleService> logger)
    {
        _imageKit = imageKit;
        _articleRepo = articleRepo;
        _topicRepo = topicRepo;
        _imageRepo = imageRepo;
        _versionRepo = versionRepo;
        _authorRepo = authorRepo;
        _auditRepo = auditRepo;
        _urlRecordRepo = urlRecordRepo;
        _gate = gate;
        _scoreValidator = scoreValidator;
        _imageValidator = imageValidator;
        _renderer = renderer;
        _publishChecker = publishChecker;
        _logger = logger;
    }

    #endregion Constructor (DI)

    #region Unicode normalize (NFC)

    // Chuẩn hoá NFC toàn bộ chuỗi trong model qua vòng serialize/deserialize JSON
    private static T NormalizeUnicode<T>(T model) where T : class
    {
        // If the JSON is empty or already in NFC, the same instance is returned, so callers cannot
        // count on getting a new copy.
        string json = ContentStoreJson.Serialize(model);
        if (string.IsNullOrEmpty(json) || json.IsNormalized(NormalizationForm.FormC))
        {
            return model;
        }

        // Normalizing the whole JSON text normalizes every string property in one pass;
        // string.Normalize throws ArgumentException on invalid Unicode such as a lone surrogate,
        // and in that case the model is returned unchanged.
        try
        {
            T? normalized = ContentStoreJson.Deserialize<T>(json.Normalize(NormalizationForm.FormC));
            return normalized ?? model;
        }
        catch (ArgumentException)
        {
            return model;
        }
    }

    #endregion Unicode normalize (NFC)

    #region ValidateForm

    /// <inheritdoc />
    public ContentStoreValidationResult CheckForm(ContentArticleModel model)
    {
        // Runs only the static form checks, so a caller can validate a draft without any database
        // access.
        return ValidateForm(model);
    }

    // Thứ tự: required → pattern → length/count
    private static ContentStoreValidationResult ValidateForm(ContentArticleModel model)
    {
        // Every check runs and adds to this result instead of returning early, so a single call
        // reports all problems at once.
        var result = new ContentStoreValidationResult();

        if (string.IsNullOrWhiteSpace(model.TopicCode))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "TopicCode", "Thiếu TopicCode", null, null);
        }
        else if (!ContentTopicCode.IsValid(model.TopicCode.Trim()))
        {
            // The TopicCode is checked after trimming, so " W2-01 " is judged the same as "W2-01".
            result.AddError("VALIDATION_ERROR", "FORMAT", "TopicCode", "TopicCode phải có dạng W2-01 (^W[0-9]{1,2}-[0-9]{2}$)", null, null);
        }

        if (string.IsNullOrWhiteSpace(model.Slug))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "Slug", "Thiếu Slug", null, null);
        }
        else
        {
            // Unlike Title, the Slug is matched and length-checked without trimming, and one slug
            // can get both a FORMAT error and a MAX_LENGTH error.
            if (!SlugRegex.IsMatch(model.Slug))
            {
                result.AddError("VALIDATION_ERROR", "FORMAT", "Slug", "Slug chỉ gồm a-z, 0-9 và dấu gạch ngang giữa các cụm (^[a-z0-9]+(-[a-z0-9]+)*$)", null, null);
            }

            CheckMaxLength(result, "Slug", model.Slug, SlugMaxLength);
        }

        if (string.IsNullOrWhiteSpace(model.Title))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "Title", "Thiếu Title", null, null);
        }
        else
        {
            CheckMaxLength(result, "Title", model.Title.Trim(), TitleMaxLength);
        }

        List<string> altTitles = model.AltTitles ?? new List<string>();
        // A null list counts as empty, giving a count of 0; three titles, or two titles where one
        // is blank, each give a single COUNT error.
        if (altTitles.Count != 2 || altTitles.Any(string.IsNullOrWhiteSpace))
        {
            result.AddError("VALIDATION_ERROR", "COUNT", "AltTitles",
                $"AltTitles phải có đúng 2 tiêu đề thay thế không rỗng, hiện có {altTitles.Count}", null, null);
        }

        // Lengths are still checked when the count is wrong; null entries pass CheckMaxLength, so
        // only their blankness is reported.
        for (int index = 0; index < altTitles.Count; index++)
        {
            CheckMaxLength(result, $"AltTitles[{index}]", altTitles[index], AltTitleMaxLength);
        }

        if (string.IsNullOrWhiteSpace(model.MetaDescription))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "MetaDescription", "Thiếu MetaDescription", null, null);
        }
        else
        {
            CheckMaxLength(result, "MetaDescription", model.MetaDescription.Trim(), MetaDescriptionMaxLength);
        }

        if (!model.SearchIntent.HasValue)
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "SearchIntent", "Thiếu SearchIntent", null, null);
        }

        if (string.IsNullOrWhiteSpace(model.PrimaryKeyword))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "PrimaryKeyword", "Thiếu PrimaryKeyword", null, null);
        }
        else
        {
            CheckMaxLength(result, "PrimaryKeyword", model.PrimaryKeyword.Trim(), PrimaryKeywordMaxLength);
        }

        // Cta is optional: only its length is checked, and a null value passes.
        CheckMaxLength(result, "Cta", model.Cta, CtaMaxLength);

        if (model.Brief == null)
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "Brief", "Thiếu phần (a) Brief", null, null);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(model.Brief.PillarLink))
            {
                result.AddError("VALIDATION_ERROR", "REQUIRED", "Brief.PillarLink", "Brief thiếu PillarLink (link trang trụ)", null, null);
            }

            // Only non-blank links count, so ["a", "", "b"] gives 2 and passes, while a null list
            // gives 0.
            int lateralCount = (model.Brief.LateralLinks ?? new List<string>()).Count(l => !string.IsNullOrWhiteSpace(l));
            if (lateralCount < 2)
            {
                result.AddError("VALIDATION_ERROR", "COUNT", "Brief.LateralLinks",
                    $"Brief cần ít nhất 2 LateralLinks, hiện có {lateralCount}", null, null);
            }
        }

        if (string.IsNullOrWhiteSpace(model.BodyMarkdown))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "BodyMarkdown", "Thiếu thân bài BodyMarkdown", null, null);
        }

        if (model.Images == null || model.Images.Count == 0)
        {
            // An empty or null list, a list with any null entry, and a valid list each take a
            // different path; per-image length checks run only when no entry is null.
            result.AddError("VALIDATION_ERROR", "COUNT", "Images", "Bộ ảnh phải có ít nhất 1 dòng (ảnh đại diện)", null, null);
        }
        else if (model.Images.Any(i => i == null))
        {
            result.AddError("VALIDATION_ERROR", "FORMAT", "Images", "Bộ ảnh có dòng null", null, null);
        }
        else
        {
            for (int index = 0; index < model.Images.Count; index++)
            {
                // Field names carry the index, for example "Images[1].CaptionAlt", so errors point
                // to the exact row.
                ValidateImageLengths(result, model.Images[index], index);
            }
        }

        if (model.SelfScore == null)
        {
            // SelfScore is only checked for presence here; its contents are not validated in this
            // method.
            result.AddError("VALIDATION_ERROR", "REQUIRED", "SelfScore", "Thiếu phần (d) phiếu tự chấm SelfScore", null, null);
        }

        if (string.IsNullOrWhiteSpace(model.DraftedBy))
        {
            result.AddError("VALIDATION_ERROR", "REQUIRED", "DraftedBy", "Thiếu DraftedBy (\"claude-routine\" hoặc tên người)", null, null);
        }
        else
        {
            CheckMaxLength(result, "DraftedBy", model.DraftedBy.Trim(), DraftedByMaxLength);
        }

        return result;
    }

    /// <summary>
    /// Only FrameCode and Lane are trimmed before measuring; the other image fields are measured as
    /// given.
    /// </summary>
    private static void ValidateImageLengths(ContentStoreValidationResult v, ContentImageModel img, int index)
    {
        string prefix = $"Images[{index}]";
        CheckMaxLength(v, prefix + ".H2Key", img.H2Key, ImageH2KeyMaxLength);
        CheckMaxLength(v, prefix + ".CaptionAlt", img.CaptionAlt, ImageCaptionAltMaxLength);
        CheckMaxLength(v, prefix + ".NoneReason", img.NoneReason, ImageNoneReasonMaxLength);
        CheckMaxLength(v, prefix + ".StyleBaseVersion", img.StyleBaseVersion, ImageStyleBaseVersionMaxLength);
        CheckMaxLength(v, prefix + ".FrameCode", img.FrameCode?.Trim(), ImageFrameCodeMaxLength);
        CheckMaxLength(v, prefix + ".Lane", img.Lane?.Trim(), ImageLaneMaxLength);
    }

    private static void CheckMaxLength(ContentStoreValidationResult v, string field, string? value, int max)
    {
        // Null values pass, and only strictly longer values fail: a 200-character slug passes and
        // a 201-character slug fails.
        if (value != null && value.Length > max)
        {
            v.AddError("VALIDATION_ERROR", "MAX_LENGTH", field, $"{field} dài {value.Length}, tối đa {max} ký tự", null, null);
        }
    }

    /// <summary>
    /// Never returns null; null or empty input gives string.Empty, and longer input keeps its first
    /// max characters, so "W2-01x" with max 4 becomes "W2-0".
    /// </summary>
    private static string Truncate(string? value, int max)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.Length > max)
        {
            return value.Substring(0, max);
        }

        return value;
    }

    #endregion ValidateForm

    #region Slug

    // Slug đã dùng ở ContentArticle.Slug hoặc UrlRecord.Slug
    private async Task<bool> IsSlugTaken(string slug)
    {
        // The article table is checked first, and the URL record query is skipped when the slug is
        // already found there; the comparison runs in the database, so case handling follows the
        // database collation.
        bool articleTaken = await _articleRepo.Query().AnyAsync(a => a.Slug == slug);
        if (articleTaken)
        {
            return true;
        }

        return await _urlRecordRepo.QueryAll().AnyAsync(u => u.Slug == slug);
    }

    // Gợi ý slug-2 … slug-(SlugSuggestionTries+1) đầu tiên còn trống ở cả 2 bảng
    private async Task<string?> SuggestSlug(string slug)
    {
        // Enumerable.Range(2, 20) yields 2 through 21, so "my-post" gives the candidates
        // "my-post-2" through "my-post-21"; the bare slug itself is not a candidate.
        List<string> candidates = Enumerable.Range(2, SlugSuggestionTries)
            .Select(i => $"{slug}-{i}")
            .ToList();

        // Case-insensitive, so a stored "My-Post-2" also rules out "my-post-2".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each table is queried once with the full candidate list, translated to an IN clause,
        // rather than once per candidate.
        taken.UnionWith(await _articleRepo.Query()
            .Where(a => candidates.Contains(a.Slug))
            .Select(a => a.Slug)
            .ToListAsync());

        taken.UnionWith(await _urlRecordRepo.QueryAll()
            .Where(u => candidates.Contains(u.Slug))
            .Select(u => u.Slug)
            .ToListAsync());

        // Returns the lowest-numbered free candidate, or null when all 20 are taken in either
        // table.
        return candidates.FirstOrDefault(c => !taken.Contains(c));
    }

    #endregion Slug

    private static ContentStoreResult<ContentArticleCreateResultModel> Fail(
        string code, string message, Dictionary<string, object>? extra = null)
    {
        // Builds a failed create result with the given code, message and optional extra data,
        // passing null for the third argument.
        return ContentStoreResult<ContentArticleCreateResultModel>.Fail(code, message, null, extra);
    }

    #region Đọc chi tiết

    /// <inheritdoc />
    public async Task<ContentArticleDetailModel?> GetById(int id)
    {
        // The image kit snapshot is fetched only after the article is found, so a missing id costs
        // a single query.
        ContentArticle? article = await DetailQuery().FirstOrDefaultAsync(a => a.Id == id);
        if (article == null)
        {
            return null;
        }

        ContentImageKitSnapshot? kit = await _imageKit.GetSnapshot();
        return BuildDetail(article, kit);
    }

    /// <inheritdoc />
    public async Task<ContentArticleDetailModel?> GetByTopicCode(string topicCode)
    {
        // A blank topic code returns null without querying; otherwise the code is trimmed and then
        // matched exactly.
        if (string.IsNullOrWhiteSpace(topicCode))
        {
            return null;
        }

        string code = topicCode.Trim();
        ContentArticle? article = await DetailQuery().FirstOrDefaultAsync(a => a.TopicCode == code);
        if (article == null)
        {
            return null;
        }

        ContentImageKitSnapshot? kit = await _imageKit.GetSnapshot();
        return BuildDetail(article, kit);
    }

    private IQueryable<ContentArticle> DetailQuery()
    {
        // AsNoTracking makes the loaded entities read-only snapshots whose edits are never saved.
        // AsSplitQuery loads the includes in separate SQL queries, so the Images collection does
        // not repeat the article row once per image.
        return _articleRepo.Query()
            .AsNoTracking()
            .Include(a => a.Topic)
            .Include(a => a.Author)
            .Include(a => a.Checker)
            .Include(a => a.Images)
            .AsSplitQuery();
    }

    // Ghép model chi tiết: giải JSON các phần cấu trúc + prompt đầy đủ/khung cho từng ảnh
    private static ContentArticleDetailModel BuildDetail(ContentArticle article, ContentImageKitSnapshot? kit)
    {
        // After the entity is mapped, each JSON text column is decoded on its own: Faq falls back
        // to an empty list, while Brief, Footer and SelfScore can stay null.
        ContentArticleDetailModel detail = article.ToDetailModel();
        detail.AltTitles = ContentStoreJson.DeserializeStringList(article.AltTitlesJson);
        detail.SecondaryKeywords = ContentStoreJson.DeserializeStringList(article.SecondaryKeywordsJson);
        detail.Brief = ContentStoreJson.Deserialize<ContentArticleBriefModel>(article.BriefJson);
        detail.Faq = ContentStoreJson.Deserialize<List<ContentFaqModel>>(article.FaqJson) ?? new List<ContentFaqModel>();
        detail.Footer = ContentStoreJson.Deserialize<ContentArticleFooterModel>(article.FooterJson);
        detail.SelfScore = ContentStoreJson.Deserialize<ContentSelfScoreModel>(article.SelfScoreJson);
        // Tolerates a null Images collection, drops soft-deleted rows and sorts the rest by
        // OrderNo.
        detail.Images = (article.Images ?? new List<ContentImage>())
            .Where(i => !i.IsDeleted)
            .OrderBy(i => i.OrderNo)
            .Select(i => i.ToItem())
            .ToList();

        // A missing snapshot is replaced with an empty one so each image can still be processed
        // below.
        kit ??= new ContentImageKitSnapshot();

        foreach (ContentImageItem image in detail.Images)
        {
            // Combines the image's own prompt, lane, style-base version and extra exclusions with
            // the kit's style bases; the result records the full prompt, whether the style base
            // was missing, and which style-base code was used.
            ContentPromptComposer.ComposeResult composed = ContentPromptComposer.Compose(
                image.PromptEn, image.Lane, image.StyleBaseVersion, image.DoNotExtra, kit.StyleBases);
            image.FullPromptEn = composed.FullPrompt;
            image.StyleBaseMissing = composed.StyleBaseMissing;
            image.StyleBaseCodeUsed = composed.StyleBaseCode;

            // Frames are matched by code ignoring case; when nothing matches, the image's frame
            // fields stay unset.
            ContentImageFrameItem? frame = kit.Frames.FirstOrDefault(
                f => string.Equals(f.Code, image.FrameCode, StringComparison.OrdinalIgnoreCase));
            if (frame != null)
            {
                image.FrameName = frame.Name;
                image.FrameDescription = frame.Description;
                image.FrameTemplateUrl = frame.TemplateUrl;
                image.FrameIsManual = frame.IsManual;
            }
        }

        // References belong to the whole article rather than to single images, with an empty list
        // when the kit has none.
        detail.ImageReferences = kit.References ?? new List<ContentImageReferenceItem>();
        return detail;
    }

    #endregion Đọc chi tiết
}

#endregion Content article service

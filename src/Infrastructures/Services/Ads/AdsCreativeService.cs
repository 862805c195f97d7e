/*
 * Stores, searches and soft-deletes ad creatives, and checks each one against limits that depend
 * on its ad platform. GetLimits asks the platform adapter for those limits, and both Validate and
 * the text shortening in SuggestText use them. Creatives can also be drafted from approved
 * marketing content or a published post. That path builds candidate headlines and descriptions,
 * shortens them to the platform limits and attaches advisory notes. FinalizeSuggestionAsync then
 * either returns the draft or saves it through CreateOrUpdateAsync, which runs Validate again
 * before writing.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Domains.AI;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Dịch vụ quản lý mẫu quảng cáo và gợi ý nội dung.
    /// </summary>
    public class AdsCreativeService : IAdsCreativeService
    {
        /// <summary>
        /// Configuration key that BuildPostUrl reads to get the site root that a post slug is
        /// appended to.
        /// </summary>
        private const string SiteBaseUrlConfigKey = "Cms:SiteBaseUrl";
        /// <summary>
        /// Fallback site root, used when the configured value is missing or whitespace.
        /// </summary>
        private const string DefaultSiteBaseUrl = "https://www.site.example";

        private readonly IRepository<AdsCreative> _repository;
        /// <summary>
        /// Used only by DeleteAsync, to check whether any non-deleted ad item still references a
        /// creative.
        /// </summary>
        private readonly IRepository<AdsItem> _itemRepository;
        private readonly IRepository<MarketingContent> _marketingContentRepository;
        private readonly IRepository<Post> _postRepository;
        /// <summary>
        /// Source of the per-platform creative limits returned by GetLimits; every validation and
        /// truncation length in this class comes from it.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AdsCreativeService> _logger;

        public AdsCreativeService(
            IRepository<AdsCreative> repository,
            IRepository<AdsItem> itemRepository,
            IRepository<MarketingContent> marketingContentRepository,
            IRepository<Post> postRepository,
            IAdsPlatformAdapterFactory adapterFactory,
            IConfiguration configuration,
            ILogger<AdsCreativeService> logger)
        {
            _repository = repository;
            _itemRepository = itemRepository;
            _marketingContentRepository = marketingContentRepository;
            _postRepository = postRepository;
            _adapterFactory = adapterFactory;
            _configuration = configuration;
            _logger = logger;
        }

        #region Truy vấn

        /// <summary>
        /// Leaves soft-deleted creatives out and applies optional filters read from the dynamic
        /// predicate object. Items are included so the ToItem projection can read them.
        /// </summary>
        public async Task<SmartTableResult<AdsCreativeItem>> SearchAsync(SmartTableParam param)
        {
            var query = _repository.Query()
                .Include(x => x.Items)
                .Where(x => !x.IsDeleted);

            #region Điều kiện tìm kiếm
            if (param.Search?.PredicateObject != null)
            {
                // Each filter below applies only when its property on the predicate object is
                // non-null.
                dynamic search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    // The keyword is trimmed and lower-cased, and the columns are lower-cased in
                    // the query, so matching ignores case. For example, "  Summer " matches the
                    // Name "SUMMER sale". A keyword of only spaces adds no filter.
                    string keyword = ((string)search.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // FinalUrl is null-checked, so creatives without a URL can still match by
                        // name.
                        query = query.Where(x => x.Name.ToLower().Contains(keyword)
                            || (x.FinalUrl != null && x.FinalUrl.ToLower().Contains(keyword)));
                    }
                }

                if (search.Platform != null)
                {
                    int platform = (int)search.Platform;
                    // Platform is nullable on the entity, so creatives with no platform never
                    // match a platform filter.
                    query = query.Where(x => x.Platform != null && (int)x.Platform == platform);
                }

                if (search.Status != null)
                {
                    int status = (int)search.Status;
                    query = query.Where(x => (int)x.Status == status);
                }

                if (search.HasMarketingContent != null)
                {
                    bool hasContent = (bool)search.HasMarketingContent;
                    // True keeps creatives linked to marketing content; false keeps only those
                    // with none.
                    query = hasContent
                        ? query.Where(x => x.MarketingContentId != null)
                        : query.Where(x => x.MarketingContentId == null);
                }
            }
            #endregion

            #region Điều kiện sắp xếp
            // When no sort predicate is given, results are ordered by CreatedTime descending,
            // newest first. This replaces Sort on the caller's own param object.
            if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
                param.Sort = new Sort
                {
                    Predicate = "CreatedTime",
                    Reverse = true
                };
            #endregion

            // Paging and sorting are handed to ToSmartTableResultAsync together with param, and
            // each entity is mapped through ToItem.
            return await query.ToSmartTableResultAsync(param, x => x.ToItem());
        }

        /// <summary>
        /// Chi tiết một mẫu quảng cáo.
        /// </summary>
        public async Task<AdsCreativeItem?> GetByIdAsync(Guid id)
        {
            // Returns null both for an unknown id and for a soft-deleted creative.
            var entity = await _repository.Query()
                .Include(x => x.Items)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            return entity?.ToItem();
        }

        /// <summary>
        /// Thực thể gốc của mẫu quảng cáo.
        /// </summary>
        public Task<AdsCreative?> GetEntityAsync(Guid id)
        {
            // Unlike GetByIdAsync, this does not include Items, so the entity carries only its own
            // columns.
            return _repository.Query().FirstOrDefaultAsync(
                x => x.Id == id && !x.IsDeleted);
        }
        #endregion

        #region Ghi

        /// <summary>
        /// Tạo mới hoặc cập nhật một mẫu quảng cáo.
        /// </summary>
        public async Task<BaseResultWithKey<Guid>> CreateOrUpdateAsync(
            AdsCreativeModel model, int userId, string userName)
        {
            // Checked before Validate so an empty name fails with its own message, and so
            // ApplyModel can call Trim on Name without a null check.
            if (string.IsNullOrWhiteSpace(model.Name))
            {
                return FailedWithKey("Tên mẫu quảng cáo không được để trống.");
            }

            // Validation uses a fallback platform when the model gives none. ApplyModel, however,
            // stores model.Platform as given, so the saved Platform can stay null while the limits
            // that were checked belong to the fallback platform.
            AdsPlatform platform = model.Platform ?? AdsPlatform.Google;
            AdsCreativeValidationItem validation = Validate(model, platform);
            if (!validation.IsValid)
            {
                // All validation errors are joined with spaces into one message; warnings never
                // block the save.
                return FailedWithKey(string.Join(" ", validation.Errors));
            }

            // A zero Guid means create. Any other id must name an existing non-deleted creative,
            // otherwise the call fails without writing anything.
            bool isNew = model.Id == Guid.Empty;
            AdsCreative entity;
            if (isNew)
            {
                // Draft status and the Created* audit fields are set only here, so an update never
                // resets the status or the creation data.
                entity = new AdsCreative()
                {
                    Id = Guid.NewGuid(),
                    Status = AdsEntityStatus.Draft,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };
            }
            else
            {
                var existing = await _repository.Query().FirstOrDefaultAsync(
                    x => x.Id == model.Id && !x.IsDeleted);
                if (existing == null)
                {
                    return FailedWithKey("Không tìm thấy mẫu quảng cáo cần cập nhật.");
                }

                entity = existing;
            }

            // ApplyModel overwrites every content field from the model, so a field left null on
            // update clears the stored value. The Updated* fields are stamped on creation too.
            ApplyModel(entity, model);
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;

            if (isNew)
            {
                await _repository.InsertAsync(entity);
            }
            else
            {
                await _repository.UpdateAsync(entity);
            }

            return new BaseResultWithKey<Guid>()
            {
                Result = Result.OK,
                Message = isNew ? "Đã tạo mẫu quảng cáo." : "Đã cập nhật mẫu quảng cáo.",
                Id = entity.Id
            };
        }

        /// <summary>
        /// Copies the model onto the entity. Headline and description lists are cleaned (trimmed,
        /// blanks dropped) and stored as JSON arrays, so [" A ", "", null] becomes ["A"]. Path
        /// fields are stored even when the platform does not use them.
        /// </summary>
        private static void ApplyModel(AdsCreative entity, AdsCreativeModel model)
        {
            entity.Platform = model.Platform;
            entity.Name = model.Name.Trim();
            entity.HeadlinesJson = JsonConvert.SerializeObject(CleanTexts(model.Headlines));
            entity.DescriptionsJson = JsonConvert.SerializeObject(CleanTexts(model.Descriptions));
            entity.FinalUrl = model.FinalUrl?.Trim();
            entity.Path1 = model.Path1?.Trim();
            entity.Path2 = model.Path2?.Trim();
            entity.ImageUrl = model.ImageUrl?.Trim();
            entity.VideoUrl = model.VideoUrl?.Trim();
            entity.MarketingContentId = model.MarketingContentId;
            entity.PostId = model.PostId;
            entity.BrandAssetId = model.BrandAssetId;
        }

        /// <summary>
        /// Xoá mềm. Từ chối nếu mẫu đang được dùng trong quảng cáo.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(Guid id, int userId, string userName)
        {
            // Unknown and already soft-deleted ids fail the same way, so a second delete reports
            // not found.
            var entity = await _repository.Query().FirstOrDefaultAsync(
                x => x.Id == id && !x.IsDeleted);
            if (entity == null)
            {
                return Failed("Không tìm thấy mẫu quảng cáo cần xoá.");
            }

            // Any non-deleted ad item that references this creative blocks the delete;
            // soft-deleted items do not.
            bool inUse = await _itemRepository.Query().AnyAsync(
                x => x.AdsCreativeId == id && !x.IsDeleted);
            if (inUse)
            {
                return Failed("Mẫu quảng cáo đang được dùng trong quảng cáo nên không xoá được. "
                    + "Hãy xoá quảng cáo trước.");
            }

            // Soft delete: the row stays in place and is hidden by the !IsDeleted filter used in
            // every query of this class.
            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;
            await _repository.UpdateAsync(entity);
            return new BaseResult() { Result = Result.OK, Message = "Đã xoá mẫu quảng cáo." };
        }
        #endregion

        #region Kiểm tra theo nền tảng

        /// <summary>
        /// Ràng buộc của nền tảng quảng cáo.
        /// </summary>
        public AdsCreativeLimits GetLimits(AdsPlatform platform)
        {
            // When no adapter exists for the platform, a default-constructed limits object is
            // returned. Every check guarded by "> 0" is then skipped for a zero limit.
            return _adapterFactory.TryGetAdapter(platform)?.GetCapabilities().CreativeLimits
                ?? new AdsCreativeLimits();
        }

        /// <summary>
        /// Kiểm tra mẫu quảng cáo có đạt ràng buộc của nền tảng.
        /// </summary>
        public AdsCreativeValidationItem Validate(AdsCreativeModel model, AdsPlatform platform)
        {
            // Collects every problem instead of stopping at the first one. IsValid depends only on
            // Errors; Warnings are advisory.
            AdsCreativeValidationItem result = new AdsCreativeValidationItem();
            AdsCreativeLimits limits = GetLimits(platform);

            // Counts and lengths are measured after trimming and dropping blank entries, so empty
            // input boxes do not count toward a minimum.
            List<string> headlines = CleanTexts(model.Headlines);
            List<string> descriptions = CleanTexts(model.Descriptions);

            #region Số lượng tiêu đề
            // A limit of zero disables its check. For example, with MinHeadlines 3 and two
            // non-blank headlines, one error is added quoting 3 and 2.
            if (limits.MinHeadlines > 0 && headlines.Count < limits.MinHeadlines)
            {
                result.Errors.Add($"Cần ít nhất {limits.MinHeadlines} tiêu đề, hiện có {headlines.Count}.");
            }
            if (limits.MaxHeadlines > 0 && headlines.Count > limits.MaxHeadlines)
            {
                result.Errors.Add($"Chỉ được tối đa {limits.MaxHeadlines} tiêu đề, hiện có {headlines.Count}.");
            }
            if (limits.MaxHeadlineLength > 0)
            {
                // Positions are reported 1-based over the cleaned list, so once a blank entry has
                // been dropped, the number can differ from where the user typed the text.
                for (int i = 0; i < headlines.Count; i++)
                {
                    if (headlines[i].Length > limits.MaxHeadlineLength)
                    {
                        result.Errors.Add($"Tiêu đề {i + 1} dài {headlines[i].Length} ký tự, "
                            + $"vượt giới hạn {limits.MaxHeadlineLength}.");
                    }
                }
            }
            #endregion

            #region Số lượng mô tả
            if (limits.MinDescriptions > 0 && descriptions.Count < limits.MinDescriptions)
            {
                result.Errors.Add($"Cần ít nhất {limits.MinDescriptions} mô tả, hiện có {descriptions.Count}.");
            }
            if (limits.MaxDescriptions > 0 && descriptions.Count > limits.MaxDescriptions)
            {
                result.Errors.Add($"Chỉ được tối đa {limits.MaxDescriptions} mô tả, hiện có {descriptions.Count}.");
            }
            if (limits.MaxDescriptionLength > 0)
            {
                for (int i = 0; i < descriptions.Count; i++)
                {
                    if (descriptions[i].Length > limits.MaxDescriptionLength)
                    {
                        result.Errors.Add($"Mô tả {i + 1} dài {descriptions[i].Length} ký tự, "
                            + $"vượt giới hạn {limits.MaxDescriptionLength}.");
                    }
                }
            }
            #endregion

            #region URL, đường dẫn, ảnh
            // An empty URL that the platform requires gives one error here; the format checks
            // below run only on a non-blank value.
            if (limits.RequiresFinalUrl && string.IsNullOrWhiteSpace(model.FinalUrl))
            {
                result.Errors.Add("Thiếu URL đích (Final URL).");
            }
            if (!string.IsNullOrWhiteSpace(model.FinalUrl)
                && !Uri.TryCreate(model.FinalUrl.Trim(), UriKind.Absolute, out _))
            {
                result.Errors.Add("URL đích không hợp lệ, phải là địa chỉ đầy đủ "
                    + "bắt đầu bằng http hoặc https.");
            }
            else if (!string.IsNullOrWhiteSpace(model.FinalUrl)
                && Uri.TryCreate(model.FinalUrl.Trim(), UriKind.Absolute, out Uri? parsedUrl)
                && parsedUrl.Scheme != Uri.UriSchemeHttp
                && parsedUrl.Scheme != Uri.UriSchemeHttps)
            {
                result.Errors.Add("URL đích phải dùng http hoặc https.");
            }

            // Path lengths are measured after trimming, and a missing path counts as length 0.
            // When paths are supported but MaxPathLength is 0, neither branch runs and no path
            // check is made.
            if (limits.SupportsDisplayPath && limits.MaxPathLength > 0)
            {
                if ((model.Path1?.Trim().Length ?? 0) > limits.MaxPathLength)
                {
                    result.Errors.Add($"Đường dẫn hiển thị 1 vượt giới hạn {limits.MaxPathLength} ký tự.");
                }
                if ((model.Path2?.Trim().Length ?? 0) > limits.MaxPathLength)
                {
                    result.Errors.Add($"Đường dẫn hiển thị 2 vượt giới hạn {limits.MaxPathLength} ký tự.");
                }
            }
            else if (!limits.SupportsDisplayPath)
            {
                // Unsupported paths only raise a warning; ApplyModel still stores them.
                if (!string.IsNullOrWhiteSpace(model.Path1) || !string.IsNullOrWhiteSpace(model.Path2))
                {
                    result.Warnings.Add("Nền tảng này không dùng đường dẫn hiển thị, "
                        + "hai ô Path sẽ bị bỏ qua.");
                }
            }

            if (limits.RequiresImage && string.IsNullOrWhiteSpace(model.ImageUrl))
            {
                result.Errors.Add("Nền tảng này yêu cầu có ảnh cho mẫu quảng cáo.");
            }
            #endregion

            #region Cảnh báo chất lượng
            // Applies only to platforms allowing at least 5 headlines. One to four headlines gives
            // a warning; zero headlines gives none here.
            if (limits.MaxHeadlines >= 5)
            {
                int headlineCount =headlines.Count;
                if (headlineCount > 0 && headlineCount < 5)
                {
                    result.Warnings.Add($"Chỉ có {headlines.Count} tiêu đề. Nên thêm cho đủ 5 trở lên "
                        + "để nền tảng xoay vòng và chấm điểm tốt hơn.");
                }
            }

            // Headlines are compared trimmed and ignoring case, so "Sale" and "SALE" count as
            // duplicates. Duplicates only warn, never fail.
            List<string> duplicatedHeadlines = headlines
                .GroupBy(x => x.Trim().ToLowerInvariant())
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            if (duplicatedHeadlines.Count > 0)
            {
                result.Warnings.Add("Có tiêu đề trùng nhau — nền tảng sẽ coi như một mẫu ít nội dung.");
            }
            #endregion

            result.IsValid = result.Errors.Count == 0;
            return result;
        }
        #endregion

        #region Gợi ý từ marketing content

        /// <summary>
        /// Sinh mẫu quảng cáo từ nội dung marketing đã duyệt hoặc đã xuất bản.
        /// </summary>
        public async Task<AdsCreativeSuggestionResult> CreateFromMarketingContentAsync(
            Guid marketingContentId, AdsCreativeFromContentModel model,
            int userId, string userName)
        {
            // Only non-deleted content with Approved or Published status can be used.
            MarketingContent? content = await _marketingContentRepository.Query().FirstOrDefaultAsync(
                x => x.Id == marketingContentId && !x.IsDeleted);
            if (content == null)
            {
                return FailedSuggestion("Không tìm thấy nội dung marketing.");
            }

            if (content.Status != MarketingContentStatus.Approved
                && content.Status != MarketingContentStatus.Published)
            {
                return FailedSuggestion("Chỉ dùng được nội dung đã duyệt hoặc đã xuất bản. "
                    + "Hãy duyệt nội dung trước khi tạo quảng cáo.");
            }

            // Limits are taken from model.Platform directly and size both the suggested texts and
            // the notes.
            AdsCreativeLimits limits = GetLimits(model.Platform);
            // This same list instance is assigned to suggestion.Notes, so notes added after
            // construction, here and in AddSuggestionNotes, still appear on the suggestion.
            List<string> notes = new List<string>();

            // Headlines come from the title plus sentences of the brief. Descriptions come from
            // the meta description, the brief, and sentences of the body.
            List<string> headlineSources = BuildHeadlineSources(content.Title, content.Brief);
            List<string> descriptionSources = BuildDescriptionSources(
                content.MetaDescription, content.Brief, content.Content);

            // The name is "QC – " plus the title, capped at 200 characters by TrimName. The final
            // URL comes only from the request, and a blank image URL becomes null.
            AdsCreativeSuggestionItem suggestion = new AdsCreativeSuggestionItem()
            {
                Name = TrimName($"QC – {content.Title}"),
                Headlines = headlineSources
                    .Select(x => SuggestText(x, limits.MaxHeadlineLength)).ToList(),
                Descriptions = descriptionSources
                    .Select(x => SuggestText(x, limits.MaxDescriptionLength)).ToList(),
                FinalUrl = model.FinalUrl?.Trim(),
                ImageUrl = string.IsNullOrWhiteSpace(content.ImageUrl) ? null : content.ImageUrl,
                MarketingContentId = content.Id,
                Limits = limits,
                Notes = notes
            };

            AddSuggestionNotes(suggestion, limits, notes);
            if (string.IsNullOrWhiteSpace(suggestion.FinalUrl))
            {
                notes.Add("Nội dung marketing không có URL riêng — hãy nhập URL đích "
                    + "trỏ tới trang đích của chiến dịch.");
            }

            return await FinalizeSuggestionAsync(suggestion, model, userId, userName);
        }

        /// <summary>
        /// Sinh mẫu quảng cáo từ bài viết — dùng khi quảng cáo trỏ tới một bài đăng.
        /// </summary>
        public async Task<AdsCreativeSuggestionResult> CreateFromPostAsync(
            int postId, AdsCreativeFromContentModel model, int userId, string userName)
        {
            // UrlRecord is included because its Slug and MetaDescription feed the final URL and
            // the descriptions.
            Post? post = await _postRepository.Query()
                .Include(x => x.UrlRecord)
                .FirstOrDefaultAsync(x => x.Id == postId && !x.IsDeleted);
            if (post == null)
            {
                return FailedSuggestion("Không tìm thấy bài viết.");
            }

            // Only published posts are used, since the ad links to the post page.
            if (post.Status != PostStatus.Published)
            {
                return FailedSuggestion("Bài viết chưa xuất bản. Quảng cáo trỏ tới trang "
                    + "chưa xuất bản sẽ dẫn người dùng vào trang trống.");
            }

            AdsCreativeLimits limits = GetLimits(model.Platform);
            List<string> notes = new List<string>();

            List<string> headlineSources = BuildHeadlineSources(post.Title, post.ShortDescription);
            List<string> descriptionSources = BuildDescriptionSources(
                post.UrlRecord?.MetaDescription, post.ShortDescription, post.Description);

            // A URL from the request wins; otherwise one is built from the post slug. BuildPostUrl
            // returns an empty string when there is no slug, which the check after
            // AddSuggestionNotes turns into a note.
            string? finalUrl = string.IsNullOrWhiteSpace(model.FinalUrl)
                ? BuildPostUrl(post.UrlRecord?.Slug)
                : model.FinalUrl.Trim();

            // ImageUrl prefers OgImage, then Thumbnail, and is null when both are blank.
            AdsCreativeSuggestionItem suggestion = new AdsCreativeSuggestionItem()
            {
                Name = TrimName($"QC – {post.Title}"),
                Headlines = headlineSources
                    .Select(x => SuggestText(x, limits.MaxHeadlineLength)).ToList(),
                Descriptions = descriptionSources
                    .Select(x => SuggestText(x, limits.MaxDescriptionLength)).ToList(),
                FinalUrl = finalUrl,
                ImageUrl = FirstNonEmpty(post.OgImage, post.Thumbnail),
                PostId = post.Id,
                Limits = limits,
                Notes = notes
            };

            AddSuggestionNotes(suggestion, limits, notes);
            if (string.IsNullOrWhiteSpace(finalUrl))
            {
                notes.Add("Bài viết chưa có slug nên chưa dựng được URL đích — hãy nhập tay.");
            }

            return await FinalizeSuggestionAsync(suggestion, model, userId, userName);
        }

        /// <summary>
        /// Nếu yêu cầu lưu thì ghi thành mẫu quảng cáo, không thì trả về bản gợi ý.
        /// </summary>
        private async Task<AdsCreativeSuggestionResult> FinalizeSuggestionAsync(
            AdsCreativeSuggestionItem suggestion,
            AdsCreativeFromContentModel model, int userId, string userName)
        {
            // The suggestion is attached in every outcome, including a failed save, so the caller
            // can still show and edit it.
            AdsCreativeSuggestionResult result = new AdsCreativeSuggestionResult()
            {
                Result = Result.OK,
                Message = "Đã tạo gợi ý mẫu quảng cáo.",
                Suggestion = suggestion
            };

            // Without SaveAsCreative nothing is written and CreativeId stays unset.
            if (!model.SaveAsCreative)
            {
                return result;
            }

            // Id is left at its default zero Guid, so CreateOrUpdateAsync always inserts a new
            // draft. The saved texts are the possibly shortened SuggestedText values, not the
            // originals, and no display paths are set.
            AdsCreativeModel creativeModel = new AdsCreativeModel()
            {
                Platform = model.Platform,
                Name = suggestion.Name,
                Headlines = suggestion.Headlines.Select(x => x.SuggestedText).ToList(),
                Descriptions = suggestion.Descriptions.Select(x => x.SuggestedText).ToList(),
                FinalUrl = suggestion.FinalUrl,
                ImageUrl = suggestion.ImageUrl,
                MarketingContentId = suggestion.MarketingContentId,
                PostId = suggestion.PostId
            };

            // Saving runs full validation. A suggestion with fewer headlines than the platform
            // minimum fails here with the validation message, even though the suggestion itself
            // was produced.
            BaseResultWithKey<Guid> saved = await CreateOrUpdateAsync(creativeModel, userId, userName);
            if (saved.Result != Result.OK)
            {
                result.Result = Result.Failed;
                result.Message = saved.Message;
                return result;
            }

            result.CreativeId = saved.Id;
            result.Message = "Đã tạo và lưu mẫu quảng cáo.";
            return result;
        }

        /// <summary>
        /// Counts are taken after Distinct and truncation, so they match what the user will see.
        /// </summary>
        private static void AddSuggestionNotes(AdsCreativeSuggestionItem suggestion,
            AdsCreativeLimits limits, List<string> notes)
        {
            if (limits.MinHeadlines > 0 && suggestion.Headlines.Count < limits.MinHeadlines)
            {
                notes.Add($"Nội dung nguồn chỉ đủ {suggestion.Headlines.Count} tiêu đề, "
                    + $"nền tảng cần ít nhất {limits.MinHeadlines} — hãy viết thêm.");
            }
            if (limits.MinDescriptions > 0 && suggestion.Descriptions.Count < limits.MinDescriptions)
            {
                notes.Add($"Nội dung nguồn chỉ đủ {suggestion.Descriptions.Count} mô tả, "
                    + $"nền tảng cần ít nhất {limits.MinDescriptions} — hãy viết thêm.");
            }

            // SuggestText sets IsTruncated only when a text exceeded a positive limit.
            int cutHeadlines = suggestion.Headlines.Count(x => x.IsTruncated);
            if (cutHeadlines > 0)
            {
                notes.Add($"{cutHeadlines} tiêu đề dài hơn {limits.MaxHeadlineLength} ký tự, "
                    + $"hệ thống đã đề xuất bản rút gọn — hãy đọc lại xem có tự nhiên không.");
            }
            int cutDescriptions = suggestion.Descriptions.Count(x => x.IsTruncated);
            if (cutDescriptions > 0)
            {
                notes.Add($"{cutDescriptions} mô tả dài hơn {limits.MaxDescriptionLength} ký tự, "
                    + $"hệ thống đã đề xuất bản rút gọn — hãy đọc lại xem có tự nhiên không.");
            }
        }

        /// <summary>
        /// The title goes first, then sentences of the secondary text until the list holds 6.
        /// Duplicates are removed afterwards, ignoring case, so the result can be shorter than 6.
        /// Example: a title plus 8 qualifying sentences yields the title and the first 5 sentences.
        /// </summary>
        private static List<string> BuildHeadlineSources(string? title, string? secondary)
        {
            List<string> sources = new List<string>();
            if (!string.IsNullOrWhiteSpace(title))
            {
                sources.Add(title.Trim());
            }

            foreach (string sentence in SplitSentences(secondary))
            {
                if (sources.Count >= 6) break;
                sources.Add(sentence);
            }
            return Distinct(sources);
        }

        /// <summary>
        /// The meta and short descriptions are taken whole. Sentences of the HTML-stripped body
        /// then fill the list up to 4 before duplicates are removed, so when both of the first two
        /// are present, at most 2 body sentences are added.
        /// </summary>
        private static List<string> BuildDescriptionSources(string? metaDescription,
            string? shortDescription, string? content)
        {
            List<string> sources = new List<string>();
            if (!string.IsNullOrWhiteSpace(metaDescription))
            {
                sources.Add(metaDescription.Trim());
            }
            if (!string.IsNullOrWhiteSpace(shortDescription))
            {
                sources.Add(shortDescription.Trim());
            }
            foreach (string sentence in SplitSentences(StripHtml(content)))
            {
                if (sources.Count >= 4) break;
                sources.Add(sentence);
            }
            return Distinct(sources);
        }

        /// <summary>
        /// Rút gọn nếu quá dài, cắt ở ranh giới từ để không rơi giữa chừng một chữ.
        /// </summary>
        public AdsTextSuggestion SuggestText(string? text, int maxLength)
        {
            // Null becomes empty and the text is trimmed before measuring, so OriginalLength is
            // the trimmed length.
            string original = (text ?? string.Empty).Trim();
            AdsTextSuggestion suggestion = new AdsTextSuggestion()
            {
                OriginalText = original,
                SuggestedText = original,
                OriginalLength = original.Length,
                MaxLength = maxLength,
                IsTruncated = false
            };

            // A non-positive limit means no limit: the text comes back unchanged and is not marked
            // truncated.
            if (maxLength <= 0 || original.Length <= maxLength)
            {
                return suggestion;
            }

            suggestion.IsTruncated = true;
            suggestion.SuggestedText = TruncateAtWordBoundary(original, maxLength);
            return suggestion;
        }

        /// <summary>
        /// Cuts to maxLength characters, then backs up to the last space only if that space lies
        /// past half the limit; otherwise it keeps the hard cut so most of the text survives. With
        /// maxLength 30, a space at index 24 gives the first 24 characters. A space at index 10, or
        /// no space at all, gives the plain 30-character cut with trailing whitespace removed.
        /// </summary>
        private static string TruncateAtWordBoundary(string text, int maxLength)
        {
            string cut = text.Substring(0, maxLength);
            int lastSpace = cut.LastIndexOf(' ');
            if (lastSpace <= maxLength / 2)
            {
                return cut.TrimEnd();
            }
            // Trailing commas, semicolons, periods and dashes are stripped so the shortened text
            // does not end on dangling punctuation.
            return cut.Substring(0, lastSpace).TrimEnd(' ', ',', ';', '.', '-', '–');
        }

        private static List<string> SplitSentences(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<string>();
            }
            // Splits on sentence marks, line breaks and "|", keeping trimmed pieces of at least 10
            // characters. For "Big sale. Order yours today!", "Big sale" (8) is dropped and "Order
            // yours today" (17) is kept.
            return text
                .Split(new[] { '.', '!', '?', '\n', '\r', '|' },
                    StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x.Length >= 10)
                .ToList();
        }

        private static string StripHtml(string? html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }
            // Tags are replaced with a space rather than removed, so words on either side stay
            // apart. Entities are decoded only afterwards, so encoded angle brackets are not
            // mistaken for tags.
            string withoutTags = Regex.Replace(html, "<[^>]+>", " ");
            withoutTags = System.Net.WebUtility.HtmlDecode(withoutTags);
            // Runs of whitespace, including newlines, collapse to single spaces, so SplitSentences
            // splits body text only on punctuation and "|".
            return Regex.Replace(withoutTags, @"\s+", " ").Trim();
        }

        private string BuildPostUrl(string? slug)
        {
            if (string.IsNullOrWhiteSpace(slug))
            {
                return string.Empty;
            }
            // The configured root wins; a blank or missing value falls back to DefaultSiteBaseUrl.
            string? baseUrl = _configuration[SiteBaseUrlConfigKey];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = DefaultSiteBaseUrl;
            }
            // Slashes are trimmed on both sides of the join so exactly one separates them: a root
            // ending in "/" and the slug "/news/a/" give root + "/news/a".
            return $"{baseUrl.TrimEnd('/')}/{slug.Trim('/')}";
        }

        /// <summary>
        /// A null list gives an empty list. Null items become empty and are dropped along with
        /// blank ones; all others are trimmed.
        /// </summary>
        private static List<string> CleanTexts(IEnumerable<string>? texts)
        {
            return (texts ?? Enumerable.Empty<string>())
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();
        }

        private static List<string> Distinct(IEnumerable<string> texts)
        {
            // Uses case-insensitive ordinal comparison, keeps the first spelling seen, and
            // preserves input order.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> result = new List<string>();
            foreach (string text in texts)
            {
                if (seen.Add(text))
                {
                    result.Add(text);
                }
            }
            return result;
        }

        private static string? FirstNonEmpty(params string?[] values)
        {
            // Returns null when every value is null or whitespace.
            return values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
        }

        private static string TrimName(string name)
        {
            // Names are cut at exactly 200 characters, with no word-boundary handling.
            return name.Length <= 200 ? name : name.Substring(0, 200);
        }

        /// <summary>
        /// The three failure helpers differ only in the result type each caller must return; none
        /// of them sets an id.
        /// </summary>
        private static BaseResult Failed(string message)
        {
            return new BaseResult() { Result = Result.Failed, Message = message };
        }

        private static BaseResultWithKey<Guid> FailedWithKey(string message)
        {
            return new BaseResultWithKey<Guid>() { Result = Result.Failed, Message = message };
        }

        private static AdsCreativeSuggestionResult FailedSuggestion(string message)
        {
            return new AdsCreativeSuggestionResult()
            {
                Result = Result.Failed,
                Message = message
            };
        }
        #endregion
    }
}

/*
 * Manages CMS posts: it searches them into a paged table, creates and updates them, checks an
 * optional agency link, lists the agencies a post may link to, deletes posts, loads one post for
 * editing and changes a post's status. CreateOrUpdate is the write entry point. It reads the
 * stored agency of an existing post, validates the requested agency and then hands off to Update
 * or Create. Both write paths save the post with its URL record. They then rebuild its category
 * and tag links from the model's lists, and any tag name not yet stored is created through
 * ITagService. Exceptions in Update, Create and UpdatePostStatus are caught and returned as an
 * Error result carrying the exception text.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// <inheritdoc cref="IPostService"/>
/// </summary>
public class PostService : IPostService
{
    #region Fields

    private readonly IRepository<Post> _postRepository;
    private readonly IRepository<Category> _categoryRepository;
    private readonly IRepository<Tag> _tagRepository;
    private readonly IRepository<PostTag> _postTagRepository;
    private readonly IRepository<PostCategory> _postCategoryRepository;
    private readonly IRepository<Agency> _agencyRepository;
    private readonly IRepository<AgencyProfile> _agencyProfileRepository;
    private readonly IUrlRecordService _urlRecordService;
    private readonly IRepository<UrlRecord> _urlRecordRepository;
    /// <summary>
    /// Options value captured in the constructor; Create reads its SeoSetting lengths to cut the
    /// meta title and description.
    /// </summary>
    private readonly CmsSetting _cmsSettings;
    private readonly ITagService _tagService;
    private readonly IPostCategoryService _postCategoryService;
    /// <summary>
    /// Produces the content hash written to a post's URL record, both when the record is created
    /// and each time the post is updated.
    /// </summary>
    private readonly IContentFingerprint<Post> _postFingerprint;

    #endregion Fields

    #region Ctor

    public PostService(
        IRepository<Post> postRepository,
        IUrlRecordService urlRecordService,
        IOptions<CmsSetting> cmsSettings,
        IRepository<Category> categoryRepository,
        IRepository<Tag> tagRepository,
        IRepository<UrlRecord> urlRecordRepository,
        ITagService tagService,
        IPostCategoryService postCategoryService,
        IRepository<PostTag> postTagRepository,
        IRepository<PostCategory> postCategoryRepository,
        IContentFingerprint<Post> postFingerprint,
        IRepository<Agency> agencyRepository,
        IRepository<AgencyProfile> agencyProfileRepository)
    {
        _agencyRepository = agencyRepository;
        _agencyProfileRepository = agencyProfileRepository;
        _postRepository = postRepository;
        _urlRecordService = urlRecordService;
        _cmsSettings = cmsSettings.Value;
        _categoryRepository = categoryRepository;
        _tagRepository = tagRepository;
        _urlRecordRepository = urlRecordRepository;
        _tagService = tagService;
        _postCategoryService = postCategoryService;
        _postTagRepository = postTagRepository;
        _postCategoryRepository = postCategoryRepository;
        _postFingerprint = postFingerprint;
    }

    #endregion Ctor


    /// <summary>
    /// Lay danh sach url bai viet
    /// </summary>
    /// <returns></returns>
    public async Task<SmartTableResult<PostItem>> Search(SmartTableParam param)
    {
        // Starts from all posts; each filter below is appended only when the client sent a
        // predicate object.
        var query = _postRepository.Query();

        if (param.Search.PredicateObject != null)
        {
            // Members are read dynamically, so the names Keyword, CreatedStart, CreatedEnd and
            // CategoryId must match the client's payload.
            dynamic search = param.Search.PredicateObject;
            if (search.Keyword != null)
            {
                string keyword = search.Keyword;
                // Both sides are lowercased, so the match is a case-insensitive substring test: a
                // keyword of " News " matches the title "Latest NEWS".
                keyword = keyword.Trim().ToLower();
                query = query.Where(x => x.Title.ToLower().Contains(keyword));
            }

            // The date range applies only when both bounds are present; a single bound is ignored.
            if (search.CreatedStart != null && search.CreatedEnd != null)
            {
                DateTimeOffset createdStartDate = search.CreatedStart;
                DateTimeOffset createdEndDate = search.CreatedEnd;
                // The start is moved to local time and then to the start of its day. The end gets
                // EndOfDay both before and after its local-time conversion, so the whole final day
                // is included.
                var startParam =
                    DateTimeHelper.StartOfDay(createdStartDate.ToLocalTime());
                var endParam =
                    DateTimeHelper.EndOfDay(DateTimeHelper.EndOfDay(createdEndDate)
                        .ToLocalTime());
                query = query.Where(x =>
                    x.CreatedTime >= startParam && x.CreatedTime <= endParam);
            }

            // Tim theo ID danh muc
            if (search.CategoryId != null)
            {
                // A category id of zero or below means no category filter.
                int catId = search.CategoryId;
                if (catId > 0)
                {
                    query = query.Where(x =>
                        x.PostCategories != null &&
                        x.PostCategories.Any(pc => pc.CategoryId == catId));
                }
            }
        }

        // Whatever sort the client asked for is overwritten; results always come newest Id first.
        param.Sort = new Sort
        {
            Predicate = "Id",
            Reverse = true,
        };
        // UrlRecord and PostCategories are loaded because ToItem maps them;
        // ToSmartTableResultAsync applies the paging from param.
        var result = await query
            .Include(p => p.UrlRecord)
            .Include(p => p.PostCategories)
            .ToSmartTableResultAsync(param, x => x.ToItem());

        return result;
    }

    /// <summary>
    /// Tao hoac cap nhat bai viet
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    public async Task<PostResult> CreateOrUpdate(PostModel model)
    {
        // For an existing post, its stored AgencyId is passed to validation as the current link. A
        // new post, or an Id with no matching row, leaves it null.
        int? currentAgencyId = null;
        if (model.Id > 0)
        {
            currentAgencyId = await _postRepository.Query()
                .Where(p => p.Id == model.Id)
                .Select(p => p.AgencyId)
                .FirstOrDefaultAsync();
        }

        // Validation runs before anything is written, so a rejected agency leaves the database
        // untouched.
        var validationMessage =
            await ValidateAgencyAsync(model.AgencyId, currentAgencyId);
        if (validationMessage != null)
        {
            return new PostResult
            {
                Result = Result.Failed,
                Message = validationMessage,
            };
        }

        // The mapped entity's Id decides the path: a positive Id updates, anything else creates.
        var entity = model.ToEntity();

        return entity.Id > 0 ? await Update(model) : await Create(model);
    }

    /// <summary>
    /// Returns null when the agency is acceptable, otherwise the user-facing message.
    /// </summary>
    private async Task<string> ValidateAgencyAsync(int? agencyId, int? currentAgencyId)
    {
        // Negative ids are rejected before any other check.
        if (agencyId is < 0)
        {
            return "Bưu cục gắn với bài viết phải là chi nhánh ORBEX hoặc chi nhánh nhượng quyền.";
        }

        // When CmsOptionalLink.NeedsValidation reports that the new and current ids need no check,
        // the request passes without a database lookup.
        if (!CmsOptionalLink.NeedsValidation(agencyId, currentAgencyId))
        {
            return null;
        }

        // Otherwise the id must be positive and belong to an agency passing IsLinkableAgency; a
        // null or zero id fails at this point.
        var ok = agencyId > 0 && await _agencyRepository.Query()
            .Where(CmsOptionalLink.IsLinkableAgency)
            .AnyAsync(a => a.Id == agencyId);

        return ok ? null : "Bưu cục gắn với bài viết phải là chi nhánh ORBEX hoặc chi nhánh nhượng quyền.";
    }

    /// <summary>Chi nhánh hiển thị trên form đăng bài — joined AgencyProfile (cùng service Network.AgencyProfile).</summary>
    public async Task<List<PostAgencyOption>> AgencyOptions()
    {
        // Linkable agencies are sorted by name, and only the columns the options need are fetched.
        var agencies = await _agencyRepository.Query()
            .Where(CmsOptionalLink.IsLinkableAgency)
            .OrderBy(a => a.Name)
            .Select(a => new { Id = a.Id, Code = a.Code, Name = a.Name })
            .ToListAsync();
        var agencyIds = agencies
            .Select(a => a.Id)
            .ToList();

        // Profiles are loaded in one query for all listed agencies. Grouping by AgencyId and
        // keeping the first keeps ToDictionary from throwing when an agency has several profiles.
        // With no ordering, which profile wins is not fixed.
        var profiles = (await _agencyProfileRepository.Query()
                .Where(p => agencyIds.Contains(p.AgencyId))
                .Select(p => new
                {
                    AgencyId = p.AgencyId,
                    DisplayName = p.DisplayName,
                    PublishStatus = p.PublishStatus,
                })
                .ToListAsync())
            .GroupBy(p => p.AgencyId)
            .ToDictionary(g => g.Key, g => g.First());

        return agencies
            .Select(a =>
            {
                // An agency without a profile gets null DisplayName and PublishStatus. A blank
                // display name also becomes null, and null Code or Name become empty strings.
                var profile = profiles.GetValueOrDefault(a.Id);
                return new PostAgencyOption
                {
                    Id = a.Id,
                    Code = a.Code ?? string.Empty,
                    Name = a.Name ?? string.Empty,
                    DisplayName = string.IsNullOrWhiteSpace(profile?.DisplayName)
                        ? null
                        : profile.DisplayName,
                    PublishStatus = profile != null
                        ? (int?)profile.PublishStatus
                        : null,
                };
            })
            .ToList();
    }

    private async Task<PostResult> Update(PostModel model)
    {
        var result = new PostResult
        {
            Result = Result.Success
        };

        // Loads the tracked post together with its UrlRecord so the record can be re-stamped
        // below; this lookup is synchronous.
        var postForUpdate = _postRepository.Query()
            .Include(p => p.UrlRecord)
            .FirstOrDefault(c => c.Id == model.Id);

        var currentTime = DateTimeHelper.CurrentTime();
        // A missing post or a non-positive Id returns Failed before any change.
        if (postForUpdate == null || model.Id <= 0)
        {
            result.Result = Result.Failed;
            result.Message = "Không tìm thấy bài viết yêu cầu!";
            return result;
        }

        try
        {
            // Title and Description are trimmed; a null value throws here and is reported as an
            // Error result by the catch below.
            postForUpdate.Title = model.Title.Trim();
            postForUpdate.Description = model.Description.Trim();
            postForUpdate.ShortDescription = model.ShortDescription;
            postForUpdate.Thumbnail = model.Thumbnail;
            postForUpdate.Visibility = model.Visibility;
            postForUpdate.IsFeatured = model.IsFeatured;
            postForUpdate.TOC = model.TOC;
            // CmsOptionalLink.ApplyOnUpdate combines the requested agency with the stored one to
            // give the value saved.
            postForUpdate.AgencyId =
                CmsOptionalLink.ApplyOnUpdate(model.AgencyId, postForUpdate.AgencyId);
            // ValidFrom is overwritten only when supplied; a null in the model keeps the stored
            // date.
            if (model.ValidFrom != null)
            {
                postForUpdate.ValidFrom = model.ValidFrom;
            }

            // Stamps the updater's id and user name on the post.
            postForUpdate = postForUpdate.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            if (postForUpdate.UrlRecord != null)
            {
                // The hash is computed after all fields above are assigned, so it reflects the new
                // content; a post without a URL record skips this.
                postForUpdate.UrlRecord.Stamp(_postFingerprint.Compute(postForUpdate), currentTime);
            }

            await _postRepository.UpdateAsync(postForUpdate);
            // Category links are replaced wholesale: every existing link is removed, then links
            // are rebuilt from the model.
            await _postCategoryService.RemovePostCategoryByPostIdAsync(model.Id);

            // Only ids that exist in the Category table get a link. Unknown ids are dropped
            // without notice, and repeated ids yield one link, since each category row comes back
            // once.
            var catIds = model.PostCategoryModels.Select(pc => pc.Id).ToList();
            var catsForPc = await _categoryRepository.Query()
                .Where(c => catIds.Contains(c.Id))
                .ToListAsync();
            var postCategories = new List<PostCategory>();
            foreach (var cat in catsForPc)
            {
                postCategories.Add(new PostCategory
                {
                    CategoryId = cat.Id,
                    PostId = postForUpdate.Id,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    UpdatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedByUserName = model.UpdatedByUserName,
                });
            }

            if (postCategories.Any())
            {
                await _postCategoryRepository.InsertAsync(postCategories);
            }

            // Tag links are replaced the same way as categories: remove all, then rebuild.
            await _tagService.RemovePostTagByPostIdAsync(postForUpdate.Id);
            // Names are lowercased and de-duplicated, so "News" and "news" produce one link.
            // Lookup against stored tags also compares lowercased names.
            var tagNames = model.Tags.Select(t => t.Name.ToLower()).Distinct().ToList();
            var existTags = await _tagRepository.Query()
                .Where(t => tagNames.Contains(t.Name.ToLower()))
                .ToListAsync();

            var postTags = new List<PostTag>();
            foreach (var tagName in tagNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var tag = existTags.FirstOrDefault(t => t.Name.ToLower() == tagName);
                // A name with no stored tag, or one whose Id is not positive, gets a new tag
                // created under its lowercased name.
                if (tag == null || tag.Id <= 0)
                {
                    var newTag = await _tagService.CreateAsync(tagName, model.UpdatedBy,
                        model.UpdatedByUserName);
                    tag = newTag;
                }

                postTags.Add(new PostTag
                {
                    TagId = tag.Id,
                    PostId = postForUpdate.Id,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    UpdatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedByUserName = model.UpdatedByUserName
                });
            }

            if (postTags.Any())
            {
                await _postTagRepository.InsertAsync(postTags);
            }

            // The result carries the post Id only when every step succeeded.
            result.Id = postForUpdate.Id;
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            // The full exception text, stack included, is returned as the message.
            result.Message = ex.ToString();
        }

        return result;
    }

    /// <summary>
    /// Tao bai viet
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    private async Task<PostResult> Create(PostModel model)
    {
        var result = new PostResult();
        var currentTime = DateTimeHelper.CurrentTime();
        string slug;
        try
        {
            // Tao url
            slug = StringHelper.NormalizeUrl(model.Title);
            var slugUpdate = await _urlRecordService.GenerateUrlRecord(slug);
            slug = slugUpdate;
            // A missing ValidFrom defaults to now before mapping, so the entity and
            // ContentChangedAt below both carry it.
            model.ValidFrom ??= DateTimeOffset.Now;
            var prodItem = model.ToEntity();
            prodItem = prodItem.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            // CmsOptionalLink.ApplyOnCreate sets the initial agency link from the validated
            // request.
            prodItem.AgencyId = CmsOptionalLink.ApplyOnCreate(model.AgencyId);
            // The URL record is built with the post. Meta title and description are cut to the
            // configured SEO lengths, audit fields are copied from the post and the hash is taken
            // from the entity before insert.
            prodItem.UrlRecord = new UrlRecord
            {
                MetaTitle = prodItem.Title.CutWordByLength(_cmsSettings.SeoSetting.MetaTitleLength),
                MetaDescription =
                    prodItem.ShortDescription.CutWordByLength(_cmsSettings.SeoSetting
                        .MetaDescriptionLength),
                MetaKeywords = "",
                Slug = slug,
                CreatedBy = prodItem.CreatedBy,
                CreatedByUserName = prodItem.CreatedByUserName,
                UpdatedBy = prodItem.UpdatedBy,
                UpdatedByUserName = prodItem.UpdatedByUserName,
                CreatedTime = prodItem.CreatedTime,
                UpdatedTime = prodItem.UpdatedTime,
                EntityName = "Post",
                EntityDescription = "",
                ContentHash = _postFingerprint.Compute(prodItem),
                ContentChangedAt = (prodItem.ValidFrom ?? currentTime).ToLocalTime(),
            };
            // A null or empty Password is stored as an empty string.
            if (string.IsNullOrEmpty(prodItem.Password))
            {
                prodItem.Password = string.Empty;
            }

            // Tag and category links below use prodItem.Id, so they are built only after this
            // insert assigns it.
            await _postRepository.InsertAsync(prodItem);

            // Tao tags
            var tagNames = model.Tags.Select(t => t.Name.ToLower()).Distinct().ToList();
            var existTags = await _tagRepository.Query()
                .Where(t => tagNames.Contains(t.Name.ToLower()))
                .ToListAsync();

            var postTags = new List<PostTag>();
            foreach (var tagName in tagNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var tag = existTags.FirstOrDefault(t => t.Name.ToLower() == tagName);
                if (tag == null || tag.Id <= 0)
                {
                    var newTag = await _tagService.CreateAsync(tagName, model.UpdatedBy,
                        model.UpdatedByUserName);
                    tag = newTag;
                }

                postTags.Add(new PostTag
                {
                    TagId = tag.Id,
                    PostId = prodItem.Id,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    UpdatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedByUserName = model.UpdatedByUserName
                });
            }

            if (postTags.Any())
            {
                await _postTagRepository.InsertAsync(postTags);
            }

            // Category ids without a matching Category row are skipped, as in Update.
            var catIds = model.PostCategoryModels.Select(pc => pc.Id).ToList();
            var catsForCreate = await _categoryRepository.Query()
                .Where(c => catIds.Contains(c.Id))
                .ToListAsync();
            var postCategories = new List<PostCategory>();
            foreach (var cat in catsForCreate)
            {
                postCategories.Add(new PostCategory
                {
                    CategoryId = cat.Id,
                    PostId = prodItem.Id,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    UpdatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedByUserName = model.UpdatedByUserName,
                });
            }

            if (postCategories.Any())
            {
                await _postCategoryRepository.InsertAsync(postCategories);
            }

            // Gives the in-memory entity an empty FAQ list after saving; nothing in this method
            // persists it.
            prodItem.Faqs = new List<Faq>();

            result.Id = prodItem.Id;
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.ToString();
            // On failure the Id is reset to 0 so callers never get an Id from a failed create.
            result.Id = 0;
        }

        return result;
    }


    /// <summary>
    /// Xoa bai viet
    /// </summary>
    /// <param name="postId"></param>
    /// <returns></returns>
    public async Task<BaseResult> Delete(int postId)
    {
        var result = new BaseResult();
        // A non-positive id returns a default result without querying.
        if (postId <= 0)
        {
            return result;
        }

        var post = await _postRepository.Query().FirstOrDefaultAsync(c => c.Id == postId);
        if (post != null && post.Id > 0)
        {
            // A zero row count marks Error, but the method still goes on to delete the post's URL
            // record.
            var numRowsUpdate = await _postRepository.DeleteAsync(post);
            if (numRowsUpdate <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Không thể xóa được";
            }

            // The URL record is found by its PostId; a second failure overwrites the first
            // message.
            var urlItem = await _urlRecordRepository.Query()
                .FirstOrDefaultAsync(u => u.PostId == postId);
            if (urlItem != null && urlItem.Id > 0)
            {
                var numUrlRowsUpdate = await _urlRecordRepository.DeleteAsync(urlItem);
                if (numUrlRowsUpdate <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Không thể xóa urlrecord";
                }
            }
        }
        else
        {
            // An unknown post id returns Failed.
            result.Result = Result.Failed;
            result.Message = "Không tìm thấy bài viết yêu cầu";
        }

        return result;
    }


    /// <summary>
    /// Lay namh sach url bai viet
    /// </summary>
    /// <param name="postId"></param>
    /// <returns></returns>
    public async Task<PostModel> GetById(int postId)
    {
        // Callers get an empty model, never null, for an invalid or missing id.
        var postModel = new PostModel();

        if (postId <= 0)
        {
            return postModel;
        }

        // Categories, tags and the URL record are eager-loaded because ToModel maps all three.
        var post = await _postRepository.Query()
            .Include(p => p.PostCategories)
            .ThenInclude(pc => pc.Category)
            .Include(p => p.PostTags)
            .ThenInclude(pc => pc.Tag)
            .Include(p => p.UrlRecord)
            .FirstOrDefaultAsync(c => c.Id == postId);
        if (post != null && post.Id > 0)
        {
            postModel = post.ToModel();
        }

        return postModel;
    }


    /// <summary>
    /// Cap nhat trang thai bai viet
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    public async Task<BaseResult> UpdatePostStatus(PostStatusModel model)
    {
        var result = new BaseResult();
        // Ids of zero or below are rejected before any lookup.
        if (model.Id <= 0)
        {
            result.Result = Result.Failed;
            result.Message = "Yêu cầu không hợp lệ";
            return result;
        }

        var post = await _postRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
        if (post == null || post.Id <= 0)
        {
            result.Result = Result.Failed;
            result.Message = "Không tìm thấy tin tuyển dụng yêu cầu";
            return result;
        }

        // Setting the status a post already has returns Failed, with the current status's
        // description in the message.
        if (model.Status == post.Status)
        {
            result.Result = Result.Failed;
            result.Message = "Trạng thái tin đăng đang là: " + model.Status.GetDescription();
            return result;
        }

        try
        {
            post.Status = model.Status;
            post = post.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

            // A zero row count from the update is reported as Error with a retry message.
            var numRowsUpdate = await _postRepository.UpdateAsync(post);
            if (numRowsUpdate <= 0)
            {
                result.Result = Result.Error;
                result.Message =
                    "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                return result;
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.ToString();
        }

        return result;
    }


    #region Util methods

    /// <summary>
    /// Update danh muc bai viet
    /// </summary>
    /// <param name="postCategories"></param>
    /// <returns></returns>
    private async Task<List<Category>> UpdatePostCategories(
        List<PostCategoryModel> postCategories)
    {
        // Returns the stored categories whose ids appear in the list, dropping unknown ids; the
        // query runs synchronously.
        var categories = new List<Category>();
        var categoryIds = postCategories.Select(pc => pc.Id).ToList();
        categories = _categoryRepository.Query()
            .Where(c => categoryIds.Contains(c.Id))
            .ToList();
        return categories;
    }

    /// <summary>
    /// Tao hoac update tags
    /// </summary>
    /// <param name="postTags">Danh sach cac tags nguoi dung gui len.</param>
    /// <param name="createdBy"></param>
    /// <param name="createdByUserName"></param>
    /// <returns></returns>
    private async Task<List<Tag>> UpdatePostTags(
        List<PostTagModel> postTags,
        int createdBy,
        string createdByUserName)
    {
        // Matches names with exact case, unlike the lowercased matching in Create and Update.
        var tags = new List<Tag>();
        var tagNames = postTags.Select(t => t.Name).ToList();
        var existTags = _tagRepository.Query()
            .Where(t => tagNames.Contains(t.Name))
            .ToList();

        var exitTagNames = existTags.Select(t => t.Name).ToList();
        // Tao tags moi neu co
        var newTagNames = tagNames.Except(exitTagNames).ToList();
        var currentTime = DateTimeHelper.CurrentTime();
        if (newTagNames.Any())
        {
            var newTags = new List<Tag>();
            foreach (var newtagName in newTagNames)
            {
                // Each new tag gets its own URL record. Its slug comes from GenerateUrlRecord for
                // the Tag entity type, and its keywords are the name plus its Unsigned form.
                var slug = StringHelper.NormalizeUrl(newtagName);
                slug = await _urlRecordService.GenerateUrlRecord(slug, UrlEntityType.Tag, 0);
                var newTag = new Tag
                {
                    Name = newtagName,
                    Description = "",
                    UrlRecord = new UrlRecord
                    {
                        MetaTitle = newtagName,
                        MetaDescription = newtagName,
                        MetaKeywords = newtagName + "," + newtagName.Unsigned(),
                        Slug = slug,
                        CreatedBy = createdBy,
                        CreatedByUserName = createdByUserName,
                        UpdatedBy = createdBy,
                        UpdatedByUserName = createdByUserName,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        EntityName = "Tag",
                        EntityDescription = ""
                    },
                    CreatedBy = createdBy,
                    CreatedByUserName = createdByUserName,
                    UpdatedBy = createdBy,
                    UpdatedByUserName = createdByUserName,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                };

                newTags.Add(newTag);
            }

            // New tags are inserted in one batch, then every requested name is re-queried so the
            // list includes both new and existing tags with their Ids.
            await _tagRepository.InsertAsync(newTags);

            tags = _tagRepository.Query()
                .Where(t => tagNames.Contains(t.Name))
                .ToList();
        }
        else
        {
            // When every name already exists, the first lookup is returned as is.
            tags = existTags;
        }


        return tags;
    }

    #endregion Util methods
}

/*
 * Manages CMS tags: it suggests tags by keyword, pages tag lists for a smart table, creates tags
 * that each carry a URL record with a slug, and detaches tags from products, posts and job posts.
 * Creation lowercases and trims each name, builds a slug with StringHelper.NormalizeUrl, and
 * passes it through the URL record service before inserting through the tag repository. Each
 * removal method loads the link rows for one owner id and removes them one at a time. Instead of
 * throwing, it reports a failed removal through a BaseResult.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>
/// Xử lí nghiệp vụ của Cms.Tag
/// </summary>
public class TagService : ITagService
{
    private readonly IRepository<Tag> _tagRepository;
    private readonly IRepository<ProductTag> _productTagRepository;
    private readonly IRepository<PostTag> _postTagRepository;
    private readonly IRepository<JobPostTag> _jobPostTagRepository;

    /// <summary>
    /// Both create methods call it once per tag name to turn a normalized slug into the slug stored
    /// on the tag's UrlRecord.
    /// </summary>
    private readonly IUrlRecordService _urlRecordService;

    /// <summary>
    /// Constructer
    /// </summary>
    public TagService(IRepository<Tag> tagRepository,
                            IUrlRecordService urlRecordService,
        IRepository<ProductTag> productTagRepository,
        IRepository<PostTag> postTagRepository,
        IRepository<JobPostTag> jobPostTagRepository
        )
    {
        _tagRepository = tagRepository;
        _urlRecordService = urlRecordService;
        _productTagRepository = productTagRepository;
        _postTagRepository = postTagRepository;
        _jobPostTagRepository = jobPostTagRepository;
    }

    /// <summary>
    /// Gợi ý tag theo từ khóa
    /// </summary>
    /// <param name="keyword"></param>
    /// <returns></returns>
    public async Task<List<TagItem>> TagAutocomplete(string keyword)
    {
        var rs = new List<TagItem>();
        var query = _tagRepository.Query();
        // A null or empty keyword returns the first 25 tags in whatever order the store yields.
        // Otherwise only tags whose name contains the keyword are returned, still capped at 25.
        if (string.IsNullOrEmpty(keyword))
        {
            var items = await query.Take(25).Select(t => t.ToItem()).ToListAsync();
            rs = items;
        }
        else
        {
            var items = await query.Where(t => t.Name.Contains(keyword)).Take(25).Select(t => t.ToItem()).ToListAsync();
            rs = items;
        }

        return rs;
    }

    /// <summary>
    /// Phân trang
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    public async Task<SmartTableResult<TagItem>> Search(SmartTableParam param)
    {
        var query = _tagRepository.Query();
        // The keyword is trimmed and lowercased, and so is the tag name, so " Sale " matches tags
        // named "sale" or "SALE".
        if (param.Search.PredicateObject != null)
        {
            dynamic search = param.Search.PredicateObject;
            if (search.Keyword != null)
            {
                string keyword = search.Keyword;
                keyword = keyword.Trim().ToLower();
                query = query.Where(x => x.Name.ToLower().Contains(keyword));
            }
        }
        // Any sort sent by the caller is replaced, so pages always list the highest Id first.
        param.Sort = new Sort() { Predicate = "Id", Reverse = true };
        var rs = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        return rs;
    }

    /// <summary>
    /// Tạo tag mới
    /// </summary>
    /// <param name="name">tên của tag</param>
    /// <param name="createdBy">người tạo</param>
    /// <param name="createdByUserName">username của người tạo</param>
    /// <returns></returns>
    public async Task<Tag> CreateAsync(string name, int createdBy, string createdByUserName)
    {
        var rs = new Tag();

        // "  Summer Sale " becomes "summer sale". That value is stored as the name, meta title and
        // meta description, and it is the input for the slug.
        name = name.ToLower().Trim();
        string slug = StringHelper.NormalizeUrl(name);
        // The normalized slug is passed to GenerateUrlRecord as a Tag entity, and its return value
        // replaces the slug used on the UrlRecord.
        slug = await _urlRecordService.GenerateUrlRecord(slug, UrlEntityType.Tag);
        var time = DateTimeHelper.CurrentTime();

        var tag = new Tag()
        {
            Name = name,
            Description = "",
            UrlRecord = new UrlRecord()
            {
                MetaTitle = name,
                MetaDescription = name,
                MetaKeywords = string.Empty,
                Slug = slug,
                CreatedBy = createdBy,
                CreatedByUserName = createdByUserName,
                UpdatedBy = createdBy,
                UpdatedByUserName = createdByUserName,
                CreatedTime = time,
                UpdatedTime = time,
                EntityName = "Tag",
                EntityDescription = ""

            },
            CreatedBy = createdBy,
            CreatedByUserName = createdByUserName,
            UpdatedBy = createdBy,
            UpdatedByUserName = createdByUserName,
            CreatedTime = time,
            UpdatedTime = time

        };
        try
        {
            await _tagRepository.InsertAsync(tag);
            rs = tag;
        }
        catch (Exception ex)
        {
        }

        return rs;
    }

    /// <summary>
    /// Tạo tag mới
    /// </summary>
    /// <param name="tagNames">tên của tag</param>
    /// <param name="createdBy">người tạo</param>
    /// <param name="createdByUserName">username của người tạo</param>
    /// <returns></returns>
    public async Task<List<Tag>> CreateAsync(List<string> tagNames, int createdBy, string createdByUserName)
    {
        var rs = new List<Tag>();
        // An empty list skips slug generation and the insert entirely and returns an empty list.
        if (tagNames.Any())
        {
            foreach (var tagNameIn in tagNames)
            {
                string name = tagNameIn.ToLower().Trim();
                string slug = StringHelper.NormalizeUrl(name);
                // Slugs are generated one name at a time, each awaited before the next. Duplicate
                // names in the input still produce separate Tag objects.
                slug = await _urlRecordService.GenerateUrlRecord(slug, UrlEntityType.Tag);
                var time = DateTimeHelper.CurrentTime();
                // Unlike the single-name overload, this URL record sets IncludeInSiteMap to false
                // explicitly.
                Tag tag = new Tag()
                {
                    Name = name,
                    Description = "",
                    UrlRecord = new UrlRecord()
                    {
                        MetaTitle = name,
                        MetaDescription = name,
                        MetaKeywords = string.Empty,
                        Slug = slug,
                        CreatedBy = createdBy,
                        CreatedByUserName = createdByUserName,
                        UpdatedBy = createdBy,
                        UpdatedByUserName = createdByUserName,
                        CreatedTime = time,
                        UpdatedTime = time,
                        EntityName = "Tag",
                        EntityDescription = "",
                        IncludeInSiteMap = false
                    },
                    CreatedBy = createdBy,
                    CreatedByUserName = createdByUserName,
                    UpdatedBy = createdBy,
                    UpdatedByUserName = createdByUserName,
                    CreatedTime = time,
                    UpdatedTime = time
                };
                rs.Add(tag);
            }

            // All tags built in the loop go to the repository in one InsertAsync call. No tag is
            // inserted until every slug has been generated.
            await _tagRepository.InsertAsync(rs);
        }

        return rs;
    }

    /// <summary>
    /// Deletes every ProductTag row for the product. A removal that throws sets the result to Fail
    /// with the exception message. Otherwise the BaseResult is returned as constructed.
    /// </summary>
    public async Task<BaseResult> RemoveProductTagByProductIdAsync(int productId)
    {
        var result = new BaseResult();
        // This query runs before the try block, so an exception thrown here reaches the caller
        // instead of becoming a Fail result.
        var productTags = _productTagRepository.Query().Where(pt => pt.ProductId == productId).ToList();
        try
        {
            if (productTags != null && productTags.Any())
            {
                foreach (var productTag in productTags)
                {
                    // Each link is removed with its own awaited call. If one throws, the remaining
                    // links in the list are not attempted.
                    await _productTagRepository.RemoveAsync(productTag); // xóa tag của sản phẩm khi người dùng chỉnh sửa
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Lada.Framework.DTO.Result.Fail;
            result.Message = ex.Message;
        }
        return result;
    }
    /// <summary>
    /// Same flow as the product version, but for PostTag rows matched by PostId. The query also
    /// runs outside the try block.
    /// </summary>
    public async Task<BaseResult> RemovePostTagByPostIdAsync(int postId)
    {
        var result = new BaseResult();
        var postTags = _postTagRepository.Query().Where(pt => pt.PostId == postId).ToList();
        try
        {
            if (postTags != null && postTags.Any())
            {
                foreach (var postTag in postTags)
                {
                    await _postTagRepository.RemoveAsync(postTag); // xóa tag của bài viết khi người dùng chỉnh sửa
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Lada.Framework.DTO.Result.Fail;
            result.Message = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Same flow for JobPostTag rows matched by JobPostId.
    /// </summary>
    public async Task<BaseResult> RemoveJobPostTagByJobPostIdAsync(int jobPostId)
    {
        var result = new BaseResult();
        try
        {
            // Here the query sits inside the try block, so a failure while loading the links also
            // yields a Fail result.
            var postTag = _jobPostTagRepository.Query().Where(pt => pt.JobPostId == jobPostId).ToList();
            if (postTag != null && postTag.Any())
            {
                foreach (var jobPostTag in postTag)
                {
                    await _jobPostTagRepository.RemoveAsync(jobPostTag); // xóa tag của tin tuyển dụng khi người dùng chỉnh sửa
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Lada.Framework.DTO.Result.Fail;
            result.Message = ex.Message;
        }
        return result;
    }
}

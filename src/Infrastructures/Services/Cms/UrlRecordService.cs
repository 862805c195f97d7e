/*
 * Stores and looks up URL records, which are rows holding a slug, SEO meta fields and sitemap
 * settings for an owning entity, all through one injected repository. A record is tied to its
 * owner by EntityName, which holds a UrlEntityType member name, together with that type's own id
 * column. Most lookups return an empty UrlRecordModel or UrlRecord rather than null when nothing
 * matches. The GenerateUrlRecord overloads count rows already holding a slug and, on a clash, call
 * FirstFreeSuffixedSlug to append the first unused numeric suffix. Exceptions raised while saving
 * are caught by the write methods and returned as Result.Error with the exception text, instead of
 * being thrown.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    /// <summary>
    /// Holds no state of its own beyond the repository, so every method reads the database afresh.
    /// </summary>
    public class UrlRecordService : IUrlRecordService
    {
        /// <summary>
        /// The single data source that every method in this class queries and writes through.
        /// </summary>
        private readonly IRepository<UrlRecord> _urlRecordRepository;

        public UrlRecordService(IRepository<UrlRecord> urlRecordRepository)
        {
            _urlRecordRepository = urlRecordRepository;
        }

        /// <summary>
        /// Cập nhật thông tin url record
        /// </summary>
        /// <param name="model">Url record</param>
        /// <returns>Kết quả</returns>
        public async Task<BaseResult> Update(UrlRecordModel model)
        {
            // Only Id and the three meta fields of the converted entity are used further down.
            var urlRecord = model.ToEntity();
            var result = new BaseResult() { Result = Result.Success };
            // The lookup runs before the Id check, so a non-positive Id still queries the database
            // and then reports DataNotFound either way.
            var urlRecordForUpdate = _urlRecordRepository.Query().FirstOrDefault(c => c.Id == urlRecord.Id);
            if (urlRecordForUpdate == null || urlRecord.Id <= 0)
            {
                 
                result.Result = Result.DataNotFound;
                result.Message = "Không tìm thấy bài viết yêu cầu!";
                return result;
            }

            try
            {
                // Trim throws on a null MetaTitle or MetaDescription; that happens inside the try
                // and comes back as Result.Error. MetaKeywords is stored untrimmed.
                urlRecordForUpdate.MetaTitle = urlRecord.MetaTitle.Trim();
                urlRecordForUpdate.MetaDescription = urlRecord.MetaDescription.Trim();
                urlRecordForUpdate.MetaKeywords = urlRecord.MetaKeywords;
                // UpdateCommonInt returns the entity, and the code saves that returned object, so
                // the reassignment must stay.
                urlRecordForUpdate =urlRecordForUpdate.UpdateCommonInt();
                await _urlRecordRepository.UpdateAsync(urlRecordForUpdate);

            }
            catch (Exception e)
            {
                result.Result = Result.Error;
                result.Message = e.ToString();
            }

            return result;
        }
        public async Task<UrlRecordModel> GetByPostId(int postId)
        {
            var model = new UrlRecordModel();
            // A non-positive id skips the query and yields an empty model, not null.
            if (postId <= 0)
            {
                return model;
            }

            // Both PostId and EntityName must match, so a record of another entity type that
            // carries the same PostId value is not returned.
            var post = await _urlRecordRepository.Query().FirstOrDefaultAsync(c => c.PostId == postId && c.EntityName == nameof(UrlEntityType.Post));
            if (post != null && post.Id > 0)
            {
                model = post.ToModel();
            }
         
            return model;
        }
        /// <summary>
        /// Lấy theo entity asyns
        /// </summary>
        public async Task<UrlRecordModel> GetByEntityAsync(int id, UrlEntityType entityType)
        {
            var model = new UrlRecordModel();
            if (id <= 0)
            {
                return model;
            }
            var query = _urlRecordRepository.Query();
            // Each case filters on the type's own id column and on EntityName together, because
            // one table holds records for every entity type.
            switch (entityType)
            {

                case UrlEntityType.Post:
                    query = query.Where(x => x.PostId == id && x.EntityName == nameof(UrlEntityType.Post));
                    break;
                case UrlEntityType.Tag:
                    query = query.Where(x => x.TagId == id && x.EntityName == nameof(UrlEntityType.Tag));
                    break;
                case UrlEntityType.Category:
                    query = query.Where(x => x.CategoryId == id && x.EntityName == nameof(UrlEntityType.Category));
                    break;
                case UrlEntityType.Topic:
                    query = query.Where(x => x.TopicId == id && x.EntityName == nameof(UrlEntityType.Topic));
                    break;
                case UrlEntityType.Product:
                    query = query.Where(x => x.ProductId == id && x.EntityName == nameof(UrlEntityType.Product));
                    break;
                case UrlEntityType.JobPost:
                    query = query.Where(x => x.JobPostId == id && x.EntityName == nameof(UrlEntityType.JobPost));
                    break;
                default:
                    // An unhandled entity type returns null, whereas a non-positive id returns an
                    // empty model, so callers must handle both outcomes.
                    return null;
            }
            var post = await query.FirstOrDefaultAsync();
            if (post != null && post.Id > 0)
            {
                model = post.ToModel();
            }

            return model;
        }

        /// <summary>
        /// Tạo urlrecordRecord
        /// </summary>
        public async Task<string> GenerateUrlRecord(string slug)
        {
            // The number of rows already using the slug becomes the first suffix to try; for
            // example, two rows holding "abc" make the first candidate "abc-2".
            var listUrl = await _urlRecordRepository.QueryAll().Where(u => u.Slug == slug).ToListAsync();
            if (listUrl.Count > 0)
            {
                return await FirstFreeSuffixedSlug(slug, listUrl.Count, null);
            }
            return slug;
        }

        public async Task<string> GenerateUrlRecord(string slug, int? currentId)
        {
            var query = _urlRecordRepository.QueryAll().Where(u => u.Slug == slug);
            // Excludes the record being edited, so saving record 7 with its own unchanged slug
            // "abc" finds no clash and returns "abc" as is.
            if (currentId.HasValue && currentId.Value > 0)
            {
                query = query.Where(u => u.Id != currentId);
            }
            var listPost = await query.ToListAsync();

            if (listPost.Count > 0)
            {
                return await FirstFreeSuffixedSlug(slug, listPost.Count, currentId);
            }
            return slug;
        }
        public async Task<string> GenerateUrlRecord(string slug, UrlEntityType urlEntityType, int currentId = 0)
        {

            // Post, Topic and any unlisted type get no prefix; the others get a fixed path
            // segment.
            var extension = "";
            switch (urlEntityType)
            {
                case UrlEntityType.Post:
                    extension = "";
                    break;
                case UrlEntityType.Tag:
                    extension = "tu-khoa/";
                    break;
                case UrlEntityType.Category:
                    extension = "chuyen-muc/";
                    break;
                case UrlEntityType.Topic:
                    extension = "";
                    break;
                case UrlEntityType.Product:
                    extension = "dich-vu/";
                    break;
                case UrlEntityType.JobPost:
                    extension = "tuyen-dung/";
                    break;
                default:
                    break;
            }
            // The prefix is added before the uniqueness check, so clashes are judged on the full
            // slug; a Category slug "tin-tuc" becomes "chuyen-muc/tin-tuc", and if one other row
            // holds that, "chuyen-muc/tin-tuc-1" is tried next.
            slug = extension+slug;
            var query = _urlRecordRepository.QueryAll().Where(u => u.Slug == slug);
            // The default currentId of 0 means no record is excluded from the count.
            if (currentId > 0)
            {
                query = query.Where(u => u.Id != currentId);
            }
            var listPost = await query.ToListAsync();

            if (listPost.Count > 0)
            {
                // The int currentId is passed on as int?, so the probe loop skips the same record
                // the count above skipped.
                return await FirstFreeSuffixedSlug(slug, listPost.Count, currentId);
            }
            return slug;
        }
      
        /// <summary>
        /// The first of slug-count, slug-(count+1) ... that no record other than currentId holds,
        /// so a suffix already taken is not handed out again.
        /// </summary>
        private async Task<string> FirstFreeSuffixedSlug(string slug, int count, int? currentId)
        {
            // Starting from the count rather than 1 avoids probing suffixes that are likely taken.
            var candidate = slug + "-" + count;
            // Each iteration is one database query; the loop stops at the first suffix held by no
            // record other than currentId, and a null currentId makes the Id comparison exclude
            // nothing.
            while (await _urlRecordRepository.QueryAll().AnyAsync(u => u.Slug == candidate && u.Id != currentId))
            {
                // For example, with "abc-2" and "abc-3" both held by other records, the loop
                // returns "abc-4".
                count++;
                candidate = slug + "-" + count;
            }
            return candidate;
        }

        public async Task<UrlRecord> GetUrlRecordBySlug(string slug)
        {
            // Uses Query, while the slug-generation methods check uniqueness through QueryAll.
            var urlRecord = await _urlRecordRepository.Query().FirstOrDefaultAsync(u => u.Slug == slug);
            if (urlRecord != null && urlRecord.Id > 0)
            {
                return urlRecord;
            }

            // Returns a fresh UrlRecord rather than null, so callers detect a miss by its Id.
            return new UrlRecord();
        }

        public async Task<BaseResult> Add(UrlRecord urlRecord)
        {
            var result = new BaseResult();
            try
            {
                // UpdateCommonInt stamps the entity before insert, and its return value is the
                // object that is inserted.
                urlRecord = urlRecord.UpdateCommonInt();
                await _urlRecordRepository.InsertAsync(urlRecord);
            }
            catch (Exception e)
            {
                result.Result = Result.Error;
                result.Message = e.ToString();
            }
            return result;
        }

        public async Task<SmartTableResult<UrlRecordItem>> Search(SmartTableParam param)
        {
            // Each active filter below adds another Where to this query, so all active filters
            // must hold together.
            var urlRecordsQuery = _urlRecordRepository.Query();
            var predicate = param.Search.PredicateObject;

            if (predicate != null)
            {
                // Xử lý bộ lọc từ khóa
                if (predicate.Keyword != null)
                {
                    string keyword = predicate.Keyword;

                    // Both the keyword and each column are lowercased, making the match
                    // case-insensitive across slug, title, description and keywords; for example,
                    // "  SEO " becomes "seo" and matches the slug "seo-tips".
                    keyword = keyword.Trim().ToLower();
                    urlRecordsQuery = urlRecordsQuery.Where(x =>
                            (x.Slug.ToLower().Contains(keyword))
                            || (x.MetaTitle.ToLower().Contains(keyword))
                            || (x.MetaDescription.ToLower().Contains(keyword))
                            || (x.MetaKeywords.ToLower().Contains(keyword))
                        );
                }

                // The date filter applies only when both bounds are given; a single bound is
                // ignored.
                if (predicate.CreatedStart != null && predicate.CreatedEnd != null)
                {
                    
                    DateTimeOffset start = predicate.CreatedStart;
                    DateTimeOffset end = predicate.CreatedEnd;
                    // The bounds are widened to the start of the first day and the end of the
                    // last, so a range from one date to the same date covers that whole day.
                    var startParam = DateTimeHelper.StartOfDay(start);
                    var endParam = DateTimeHelper.EndOfDay(end);
                    urlRecordsQuery = urlRecordsQuery.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                // Xử lý bộ lọc entityCms
                if (predicate.EntityType != null)
                {
                    int entityType = predicate.EntityType;
                    string entityName = "";
                    // The numeric type is mapped to the member name because EntityName stores
                    // names; an unknown number leaves entityName empty and no type filter is
                    // added.
                    switch (entityType)
                    {
                        case (int)UrlEntityType.Post:
                            entityName = UrlEntityType.Post.ToString();
                            break;
                        case (int)UrlEntityType.Tag:
                            entityName = UrlEntityType.Tag.ToString();
                            break;
                        case (int)UrlEntityType.Category:
                            entityName = UrlEntityType.Category.ToString();
                            break;
                        case (int)UrlEntityType.Topic:
                            entityName = UrlEntityType.Topic.ToString();
                            break;
                        case (int)UrlEntityType.Product:
                            entityName = UrlEntityType.Product.ToString();
                            break;
                        case (int)UrlEntityType.JobPost:
                            entityName = UrlEntityType.JobPost.ToString();
                            break;

                        default:
                            break;
                    }
                    if (!string.IsNullOrEmpty(entityName))
                    {
                        urlRecordsQuery = urlRecordsQuery.Where(x => x.EntityName == entityName);
                    }
                  
                }

                // Xử lý bộ lọc category ID
                if (predicate.CategoryId != null)
                {
                    int catId = predicate.CategoryId;
                    // Zero or negative category ids are ignored rather than filtered on.
                    if (catId > 0)
                    {
                        urlRecordsQuery = urlRecordsQuery.Where(x => x.CategoryId == catId);
                    }
                }

                // Xử lý bộ lọc post ID
                if (predicate.PostId != null)
                {
                    int postId = predicate.PostId;
                    // As with the category filter, a non-positive post id adds no condition.
                    if (postId > 0)
                    {
                        urlRecordsQuery = urlRecordsQuery.Where(x => x.PostId == postId);
                    }
                }

                // Xử lý bộ lọc frequency
                if (predicate.Frequency != null)
                {
                    SitemapFrequency frequency = predicate.Frequency;
                    // Frequency and IncludeInSiteMap filters compare for exact equality with the
                    // stored value.
                    urlRecordsQuery = urlRecordsQuery.Where(x => x.Frequency == frequency);
                }

                // Xử lý bộ lọc include in sitemap
                if (predicate.IncludeInSiteMap != null)
                {
                    bool includeInSiteMap = predicate.IncludeInSiteMap;
                    urlRecordsQuery = urlRecordsQuery.Where(x => x.IncludeInSiteMap == includeInSiteMap);
                }
            }

            // Sắp xếp mặc định
            param.Sort = new Sort
            {
                Predicate = nameof(UrlRecord.UpdatedTime),
                Reverse = true
            };

            // Any sort sent by the client has already been overwritten above with UpdatedTime
            // descending, so the newest-edited rows come first; paging then applies, and each row
            // on the page is mapped to a UrlRecordItem.
            var result = await urlRecordsQuery.ToSmartTableResultAsync(param, x =>
            {
                return x.ToItem();
            });

            return result;
        }

        /// <summary>
        /// Lấy theo id
        /// </summary>
        public async Task<UrlRecordModel> GetById(int id)
        {
            // A non-positive id returns an empty model without querying.
            var model = new UrlRecordModel();
            if (id <= 0)
            {
                return model;
            }
            var urlRecord = await _urlRecordRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
            if (urlRecord != null && urlRecord.Id > 0)
            {
                model = urlRecord.ToModel();
            }

            return model;
        }
        /// <summary>
        /// Tạo hoặc cập nhật
        /// </summary>
        public async Task<UrlRecordResult> CreateOrUpdate(UrlRecordModel urlRecordModel)
        {
            var urlEntity = urlRecordModel.ToEntity();
            // Stamps the entity with the caller's UpdatedBy and UpdatedByUserName; the private
            // Update reads these values again when it stamps the stored row.
            urlEntity = urlEntity.UpdateCommonInt(urlRecordModel.UpdatedBy, urlRecordModel.UpdatedByUserName);
            // Because urlEntity is a UrlRecord, this calls the private Update overload, which also
            // copies the slug and sitemap fields, and not the public one that takes a
            // UrlRecordModel.
            if (urlEntity.Id > 0)
            {
                //update
                return await Update(urlEntity);
            }

            return await Create(urlEntity);
        }

        private async Task<UrlRecordResult> Create(UrlRecord urlRecord)
        {
            var result = new UrlRecordResult();
            try
            {
                // Result is not set on success here, so it keeps whatever default UrlRecordResult
                // gives it.
                await _urlRecordRepository.InsertAsync(urlRecord);
                // Id is read from the entity after the insert completes and handed back to the
                // caller.
                result.Id = urlRecord.Id;
            }
            catch (Exception e)
            {
                result.Result = Result.Error;
                result.Message = e.ToString();
                // An Id of 0 tells the caller that no record was created.
                result.Id = 0;
            }
            return result;
        }

        private async Task<UrlRecordResult> Update(UrlRecord urlRecord)
        {
            var result = new UrlRecordResult() { Result = Result.Success };
            // The stored row is looked up outside the try, so an exception from this query is not
            // caught here.
            var urlRecordForUpdate = _urlRecordRepository.Query().FirstOrDefault(c => c.Id == urlRecord.Id);
            if (urlRecordForUpdate == null || urlRecord.Id <= 0)
            {

                result.Result = Result.DataNotFound;
                result.Message = "Không tìm thấy bài viết yêu cầu!";
                return result;
            }

            try
            {
                urlRecordForUpdate.MetaTitle = urlRecord.MetaTitle.Trim();
                urlRecordForUpdate.MetaDescription = urlRecord.MetaDescription.Trim();
                urlRecordForUpdate.MetaKeywords = urlRecord.MetaKeywords;

                // Unlike the public Update, this path also copies the slug and the sitemap
                // priority, inclusion and frequency; the slug is stored as given and is not passed
                // through GenerateUrlRecord here.
                urlRecordForUpdate.Slug = urlRecord.Slug;
                urlRecordForUpdate.Priority = urlRecord.Priority;
                urlRecordForUpdate.IncludeInSiteMap = urlRecord.IncludeInSiteMap;
                urlRecordForUpdate.Frequency = urlRecord.Frequency;
                urlRecordForUpdate = urlRecordForUpdate.UpdateCommonInt(urlRecord.UpdatedBy, urlRecord.UpdatedByUserName);
                await _urlRecordRepository.UpdateAsync(urlRecordForUpdate);
                // Returns the stored row's Id, which equals the incoming Id when the update
                // succeeds.
                result.Id = urlRecordForUpdate.Id;
            }
            catch (Exception e)
            {
                result.Result = Result.Error;
                result.Message = e.ToString();
            }

            return result;
        }
        #region Mở rộng ghi đễ
        public async Task<BaseResult> UpdateUrlRecordInfo(UrlRecordUpdateModel model)
        {
            var result = new BaseResult();

            try
            {
                // Here the lookup sits inside the try, so a query failure also comes back as
                // Result.Error.
                var urlRecord = await _urlRecordRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (urlRecord == null || urlRecord.Id <= 0)
                {
                    result.Result = Result.DataNotFound;
                    result.Message = "Không tìm thấy bài viết yêu cầu!";
                    return result;
                }

                // Meta and sitemap fields are overwritten while Slug is left as stored; a null
                // MetaTitle or MetaDescription makes Trim throw, which is reported as
                // Result.Error.
                urlRecord.MetaTitle = model.MetaTitle.Trim();
                urlRecord.MetaDescription = model.MetaDescription.Trim();
                urlRecord.MetaKeywords = model.MetaKeywords;

                urlRecord.IncludeInSiteMap = model.IncludeInSiteMap;
                urlRecord.Priority = model.Priority;
                urlRecord.Frequency = model.Frequency;

                await _urlRecordRepository.UpdateAsync(urlRecord);
                // Success is set only after the save returns, so a thrown save leaves the Error
                // result from the catch.
                result.Result = Result.Success;
            }
            catch (Exception e)
            {
                result.Result = Result.Error;
                result.Message = e.ToString();
            }

            return result;
        }
        #endregion
    }
}

/*
 * Creates, edits, deletes, re-statuses, renews, loads and searches job posts through a JobPost
 * repository, and keeps each post's UrlRecord and tag links in step with it. Create and Update
 * turn the title into a slug, ask the URL record service for the slug to use, link tags by
 * lowercased name (creating missing tags through the tag service), and fingerprint the post on its
 * UrlRecord. Write paths record whether the post was publicly listed before the change, persist
 * it, and then pass that state, a content-changed flag and a deletion flag to
 * NotifySearchEnginesAsync. A failure while saving comes back as Result.Error with the exception
 * text, while a failure while queuing a notification is only logged.
 */
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public class JobPostService : IJobPostService
    {
        #region Fields

        /// <summary>
        /// Job post store. Every read and write of the post goes through it, with UrlRecord, tags
        /// or candidates pulled in by Include where a method needs them.
        /// </summary>
        private readonly IRepository<JobPost> _jobPostRepository;
        /// <summary>
        /// Tag lookups by name in Create, Update and UpdateJobPostTags, plus the bulk insert of new
        /// tags in UrlRecord-aware form.
        /// </summary>
        private readonly IRepository<Tag> _tagRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IRepository<UrlRecord> _urlRecordRepository;
        /// <summary>
        /// Supplies the slug actually stored, given a normalized title, an entity type and an
        /// existing record id or 0.
        /// </summary>
        private readonly IUrlRecordService _urlRecordService;
        private readonly ITagService _tagService;
        /// <summary>
        /// Computes the content hash that Create stores and Update compares through
        /// ContentFingerprint.Stamp.
        /// </summary>
        private readonly IContentFingerprint<JobPost> _jobPostFingerprint;
        /// <summary>
        /// Durable queue that NotifySearchEnginesAsync hands the chosen search-engine notification
        /// to.
        /// </summary>
        private readonly ISearchNotificationOutbox _searchNotificationOutbox;
        private readonly ILogger<JobPostService> _logger;
        #endregion


        #region Contructors
        public JobPostService(IRepository<JobPost> jobPostRepository,
            IRepository<Agency> agencyRepository,
            IRepository<UrlRecord> urlRecordRepository,
            IUrlRecordService urlRecordService,
            IRepository<Tag> tagRepository,
            ITagService tagService,
            IContentFingerprint<JobPost> jobPostFingerprint,
            ISearchNotificationOutbox searchNotificationOutbox,
            ILogger<JobPostService> logger)
        {
            _jobPostFingerprint = jobPostFingerprint;
            _searchNotificationOutbox = searchNotificationOutbox;
            _logger = logger;
            _jobPostRepository = jobPostRepository;
            _agencyRepository = agencyRepository;
            _urlRecordRepository = urlRecordRepository;
            _urlRecordService = urlRecordService;
            _tagRepository = tagRepository;
            _tagService = tagService;
        }
        #endregion


        #region Methods

        public async Task<JobPostResult> CreateOrUpdate(JobPostModel model)
        {
            // Any positive Id is treated as an edit of an existing post; 0 or a negative Id
            // creates a new one. For example, Id = 0 goes to Create and Id = 15 goes to Update,
            // which fails if post 15 is not found.
            if (model.Id > 0)
                return await Update(model);
            return await Create(model);
        }

        private async Task<JobPostResult> Create(JobPostModel model)
        {
            var result = new JobPostResult();
            var currentTime = DateTimeHelper.CurrentTime();
            try
            {
                var slug = StringHelper.NormalizeUrl(model.Title);
                // Passes 0 as the record id because a new post has no UrlRecord yet; the returned
                // slug replaces the normalized title and may differ from it.
                slug = await _urlRecordService.GenerateUrlRecord(slug, UrlEntityType.JobPost, 0);
                // UpdateCommonInt is applied with the editing user before the UrlRecord is built,
                // so the UrlRecord below copies the audit fields this call set on the entity.
                var jobPost = model.ToEntity().UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                jobPost.JobPostTags = new List<JobPostTag>();
                // Lowercasing and then Distinct merges case variants, so tags "Dev", "dev" and
                // "C#" become ["dev", "c#"].
                var tagNames = model.Tags.Select(t => t.Name.ToLower()).Distinct().ToList();

                // Matches stored tag names case-insensitively by lowercasing them in the query and
                // checking them against the lowercased list.
                var existTags = await _tagRepository.Query()
                    .Where(t => tagNames.Contains(t.Name.ToLower()))
                    .ToListAsync();

                // Tạo Tag mới nếu chưa tồn tại
                var newTagResults = new List<string>();
                var existTagResults = new List<Tag>();
                foreach (var tagName in tagNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A name with no stored match is created through the tag service using its
                    // lowercased form, so a brand-new tag "Dev" is created as "dev".
                    var tag = existTags.FirstOrDefault(t => t.Name.ToLower() == tagName);
                    if (tag == null || tag.Id <= 0)
                    {
                        var tagResult = await _tagService.CreateAsync(tagName, model.UpdatedBy, model.UpdatedByUserName);
                        tag = tagResult;
                    }

                    // Gán vào JobPostTags
                    jobPost.JobPostTags.Add(new JobPostTag
                    {
                        TagId = tag.Id,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        CreatedBy = model.UpdatedBy,
                        UpdatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedByUserName = model.UpdatedByUserName
                    });
                }

                // The UrlRecord is attached to the post before the insert, so both are saved by
                // the single InsertAsync call below.
                jobPost.UrlRecord = new UrlRecord()
                {
                    MetaTitle = jobPost.Title,
                    MetaDescription = jobPost.Title,
                    MetaKeywords = "",
                    Slug = slug,
                    CreatedBy = jobPost.CreatedBy,
                    CreatedByUserName = jobPost.CreatedByUserName,
                    UpdatedBy = jobPost.UpdatedBy,
                    UpdatedByUserName = jobPost.UpdatedByUserName,
                    CreatedTime = jobPost.CreatedTime,
                    UpdatedTime = jobPost.UpdatedTime,
                    JobPostId = jobPost.Id,
                    EntityName = "JobPost",
                    EntityDescription = "",
                    // Fingerprint after the tag links are set so tag-only edits are detected too.
                    ContentHash = _jobPostFingerprint.Compute(jobPost),
                    ContentChangedAt = currentTime,
                };

                // result.Id is read after InsertAsync, so it carries the key the insert assigned
                // to the entity.
                await _jobPostRepository.InsertAsync(jobPost);

                result.Id = jobPost.Id;

                // A new post was never listed before, so wasPubliclyListed is false and
                // contentChanged is true. JobPostVisibility decides whether that results in a
                // notification.
                await NotifySearchEnginesAsync(jobPost, wasPubliclyListed: false, contentChanged: true);
            }
            catch (Exception ex)
            {
                // Any exception in the steps above, including slug generation and tag creation,
                // ends up here; the caller gets the full exception text and Id 0.
                result.Result = Result.Error;
                result.Message = ex.ToString();
                result.Id = 0;
            }
            return result;
        }

        // Lets JobPostVisibility.DecideNotification pick the search-engine notification for this change and
        // hands it to the durable outbox; failures are logged instead of failing the caller's save.
        private async Task NotifySearchEnginesAsync(JobPost jobPost, bool wasPubliclyListed, bool contentChanged, bool isDeleted = false)
        {
            // The try covers both the decision and the enqueue, so neither can throw into Create,
            // Update, Delete, UpdateStatus or RenewAsync after their save has run.
            try
            {
                var notification = JobPostVisibility.DecideNotification(
                    jobPost, wasPubliclyListed, contentChanged, isDeleted, DateTimeHelper.CurrentTime());
                // A null decision means JobPostVisibility chose no notification for this change,
                // and nothing is queued.
                if (notification.HasValue)
                    await _searchNotificationOutbox.EnqueueJobPostAsync(jobPost, notification.Value);
            }
            catch (Exception ex)
            {
                // jobPost?.Id keeps the log call from throwing when no entity was passed.
                _logger.LogError(ex, "JobPostService: không xếp hàng được thông báo URL cho tin {JobPostId}.", jobPost?.Id);
            }
        }

        private async Task<JobPostResult> Update(JobPostModel model)
        {
            // The result starts as Success, and each failure path below overwrites it.
            var result = new JobPostResult { Result = Result.Success };
            var currentTime = DateTimeHelper.CurrentTime();
            // UrlRecord is loaded with the post because the slug comparison and the fingerprint
            // stamp below both read it.
            var jobPostForUpdate = await _jobPostRepository.Query()
                    .Include(jp => jp.UrlRecord)
                    .FirstOrDefaultAsync(c => c.Id == model.Id);

            // CreateOrUpdate only routes Ids above 0 here, so in practice this branch is reached
            // when no post with that Id exists.
            if (jobPostForUpdate == null || model.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy hồ sơ yêu cầu!";
                return result;
            }

            // Captured before the edit is applied.
            var wasPubliclyListed = JobPostVisibility.IsPubliclyListed(jobPostForUpdate, currentTime);
            try
            {
                // Uses the existing record's id, or 0 when the post has no UrlRecord, which is the
                // same value Create passes for a post without a record.
                var urlRecordId = jobPostForUpdate.UrlRecord != null && jobPostForUpdate.UrlRecord.Id > 0 ? jobPostForUpdate.UrlRecord.Id : 0;
                var slug = StringHelper.NormalizeUrl(model.Title);
                var genSlug = await _urlRecordService.GenerateUrlRecord(slug, UrlEntityType.JobPost, urlRecordId);
                slug = genSlug;
                if (urlRecordId > 0)
                {
                    // The slug is only reassigned when the generated value differs; for example,
                    // saving with an unchanged title leaves the stored slug alone.
                    if (jobPostForUpdate.UrlRecord.Slug != slug)
                    {
                        jobPostForUpdate.UrlRecord.Slug = slug;
                    }
                }
                else
                {
                    // No UrlRecord yet for this job post: create one here.
                    jobPostForUpdate.UrlRecord = new UrlRecord
                    {
                        MetaTitle = model.Title,
                        MetaDescription = model.Title,
                        MetaKeywords = "",
                        Slug = slug,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        EntityName = "JobPost",
                        EntityDescription = "",
                    };
                }

                jobPostForUpdate.Title = model.Title;
                jobPostForUpdate.Description = model.Description;
                jobPostForUpdate.Department = model.Department;
                jobPostForUpdate.Email = model.Email;
                // Both dates are converted to the server's local time before they are stored;
                // RenewAsync converts its dates the same way.
                jobPostForUpdate.StartDate = model.StartDate.ToLocalTime();
                jobPostForUpdate.EndDate = model.EndDate.ToLocalTime();
                jobPostForUpdate.JobType = model.JobType;
                jobPostForUpdate.Position = model.Position;
                jobPostForUpdate.Thumbnail = model.Thumbnail;
                jobPostForUpdate.WorkingAddress = model.WorkingAddress;
                jobPostForUpdate.MinSalary = model.MinSalary;
                jobPostForUpdate.MaxSalary = model.MaxSalary;

                // All existing tag links are removed before the new set is added, so the post ends
                // with exactly the model's tags. For example, a post tagged a,b saved with b,c
                // ends up tagged b,c.
                await _tagService.RemoveJobPostTagByJobPostIdAsync(jobPostForUpdate.Id);
                var tagNames = model.Tags.Select(t => t.Name.ToLower()).Distinct().ToList();
                var existTags = await _tagRepository.Query()
                .Where(t => tagNames.Contains(t.Name.ToLower()))
                .ToListAsync();

                // Tạo Tag mới nếu chưa tồn tại
                var newTagResults = new List<string>();
                var existTagResults = new List<Tag>();
                // Names are already lowercased and distinct at this point, so each requested tag
                // is linked at most once.
                foreach (var tagName in tagNames.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var tag = existTags.FirstOrDefault(t => t.Name.ToLower() == tagName);
                    if (tag == null || tag.Id <= 0)
                    {
                        var tagResult = await _tagService.CreateAsync(tagName, model.UpdatedBy, model.UpdatedByUserName);
                        tag = tagResult;
                    }

                    // Gán vào JobPostTags
                    jobPostForUpdate.JobPostTags.Add(new JobPostTag
                    {
                        Tag = tag,
                        JobPost = jobPostForUpdate,
                        CreatedTime = currentTime,
                        UpdatedTime = currentTime,
                        CreatedBy = model.UpdatedBy,
                        UpdatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedByUserName = model.UpdatedByUserName
                    });
                }

                // Refreshes the common audit fields with UpdateCommonInt, called here with no user
                // arguments.
                jobPostForUpdate = jobPostForUpdate.UpdateCommonInt();

                // After the scalar + tag assignments: hash everything that matters to Google's render.
                var contentChanged = false;
                // Both branches above leave a UrlRecord on the post, so the stamp runs on every
                // update. Stamp reports whether the new hash differs from the stored one, and a
                // tag-only edit changes it too.
                if (jobPostForUpdate.UrlRecord != null)
                {
                    contentChanged = ContentFingerprint.Stamp(
                        jobPostForUpdate.UrlRecord,
                        _jobPostFingerprint.Compute(jobPostForUpdate),
                        currentTime);
                }
                // The post is saved before the notification, so if the save throws, the catch
                // skips the notification.
                await _jobPostRepository.UpdateAsync(jobPostForUpdate);
                result.Id = jobPostForUpdate.Id;

                // Passes the pre-edit listing state and the hash comparison result, so
                // JobPostVisibility can tell a change in visibility apart from a change in
                // content.
                await NotifySearchEnginesAsync(
                    jobPostForUpdate,
                    wasPubliclyListed,
                    contentChanged,
                    isDeleted: false);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }
            return result;
        }

        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var result = new BaseResult();
            // Ids of 0 or below are rejected before any query is run.
            if (id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Yêu cầu xóa công việc không hợp lệ";
                return result;
            }

            var jobPostForUpdate = await _jobPostRepository.Query()
                    .Include(jp => jp.UrlRecord)
                    .FirstOrDefaultAsync(c => c.Id == id);

            if (jobPostForUpdate == null || jobPostForUpdate.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy công việc yêu cầu";
                return result;
            }
            try
            {
                // The sitemap flag is cleared on the loaded UrlRecord before DeleteAsync runs, and
                // only when it is currently true.
                if (jobPostForUpdate.UrlRecord != null
                    && jobPostForUpdate.UrlRecord.IncludeInSiteMap == true)
                {
                    jobPostForUpdate.UrlRecord.IncludeInSiteMap = false;
                }
                jobPostForUpdate = jobPostForUpdate.UpdateCommonInt();
                // The return value is treated as an affected-row count; 0 or less is reported as a
                // system error, and no notification is queued.
                var result2 = await _jobPostRepository.DeleteAsync(jobPostForUpdate);
                if (result2 <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }

                // The deleted entity is still in memory, so it can be passed along with isDeleted
                // true and no prior listing or content change.
                await NotifySearchEnginesAsync(
                    jobPostForUpdate,
                    wasPubliclyListed: false,
                    contentChanged: false,
                    isDeleted: true);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }
            return result;
        }

        public async Task<JobPostModel> GetById(int jobPostId)
        {
            // An empty model is returned, not null, for an invalid Id or a missing post, so
            // callers can check the Id to tell them apart.
            var result = new JobPostModel();
            if (jobPostId <= 0)
                return result;
            // Tags are loaded through JobPostTags so ToModel has the tag entities along with the
            // link rows.
            var jobPost = await _jobPostRepository.Query()
                .Include(p => p.JobPostTags)
                .ThenInclude(jt => jt.Tag)
                .FirstOrDefaultAsync(c => c.Id == jobPostId);
            if (jobPost == null || jobPost.Id <= 0)
                return result;


            result = jobPost.ToModel();

            return result;
        }

        public async Task<SmartTableResult<JobPostItem>> Search(SmartTableParam param)
        {
            var query = _jobPostRepository.Query();
            // With no predicate object, no filter is applied and every post is paged.
            if (param.Search.PredicateObject != null)
            {
                var search = param.Search.PredicateObject;
                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    // The keyword is trimmed and lowercased, and the title and description are
                    // lowercased in the query, so "  Dev " matches "Senior DEV". A keyword of only
                    // spaces becomes empty and adds no filter.
                    keyword = keyword.Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x => x.Title.ToLower().Contains(keyword)
                        || x.Description.ToLower().Contains(keyword));
                    }
                }

                // The date filter applies only when both bounds are given. StartOfDay and EndOfDay
                // widen them to whole days, so a search from 3 to 3 covers all of day 3.
                if (search.CreatedStart != null
                    && search.CreatedEnd != null)
                {
                    DateTimeOffset createdStart = search.CreatedStart;
                    DateTimeOffset createdEnd = search.CreatedEnd;
                    var startParam = DateTimeHelper.StartOfDay(createdStart);
                    var endParam = DateTimeHelper.EndOfDay(createdEnd);

                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
            }
            // Any sort sent by the caller is replaced with ascending Id before paging.
            param.Sort = new Lada.Framework.DTO.SmartTable.Sort()
            {
                Predicate = "Id",
                Reverse = false
            };
            // UrlRecord and Candidates are loaded with each post so ToItem has them when it builds
            // each row.
            var result = await query.Include(j => j.UrlRecord)
                .Include(j => j.Candidates)
                .ToSmartTableResultAsync(
                param,
                x => x.ToItem()
                );
            return result;
        }

        public async Task<BaseResult> UpdateStatus(JobStatusModel model, JobStatus newStatus)
        {
            var result = new BaseResult();

            // The Id is checked before the status; a non-positive Id is rejected without any
            // query.
            if (model.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Yêu cầu không hợp lệ";
                return result;
            }

            var jobPostForUpdate = await _jobPostRepository.Query()
                    .Include(jp => jp.UrlRecord)
                    .FirstOrDefaultAsync(c => c.Id == model.Id);

            if (jobPostForUpdate == null || jobPostForUpdate.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy tin tuyển dụng yêu cầu";
                return result;
            }

            // Captured before the status change.
            var wasPubliclyListed = JobPostVisibility.IsPubliclyListed(jobPostForUpdate, DateTimeHelper.CurrentTime());

            // Setting the status the post already has is reported as a failure, with the status
            // description in the message, and nothing is written or queued.
            if (newStatus == jobPostForUpdate.JobStatus)
            {
                result.Result = Result.Fail;
                result.Message = "Trạng thái tin đăng đang là: " + EnumHelper.GetDescription(newStatus);
                return result;
            }

            try
            {
                jobPostForUpdate.JobStatus = newStatus;
                jobPostForUpdate = jobPostForUpdate.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                // An affected count of 0 or less is reported as an error and skips the
                // notification.
                var result2 = await _jobPostRepository.UpdateAsync(jobPostForUpdate);
                if (result2 <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }

                // A status change is passed as no content change, so any notification depends on
                // how visibility moved compared with wasPubliclyListed.
                await NotifySearchEnginesAsync(jobPostForUpdate, wasPubliclyListed, contentChanged: false);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }
            return result;
        }

        // Renews a job post: sets the new start/end dates and puts it back into the open status.
        public async Task<BaseResult> RenewAsync(JobRenewModel model)
        {
            var result = new BaseResult();
            if (model.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Yêu cầu không hợp lệ";
                return result;
            }

            var entity = await _jobPostRepository.Query()
                .Include(jp => jp.UrlRecord)
                .FirstOrDefaultAsync(c => c.Id == model.Id);
            // A missing post is reported as a failure before anything is changed.
            if (entity == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy tin tuyển dụng";
                return result;
            }

            // Captured before the new dates and status are applied, the same way Update and
            // UpdateStatus do it.
            var wasPubliclyListed = JobPostVisibility.IsPubliclyListed(entity, DateTimeHelper.CurrentTime());

            try
            {
                entity.StartDate = model.StartDate.ToLocalTime();
                entity.EndDate = model.EndDate.ToLocalTime();
                // A renewed post is always put back to JobStatus.CoviecLam, whatever its current
                // status is.
                entity.JobStatus = JobStatus.CoviecLam;
                entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                // UpdateAsync's return value is not checked here; only an exception leads to an
                // error result.
                await _jobPostRepository.UpdateAsync(entity);

                // Renewal is passed as no content change, so the notification follows only the
                // change in listing state that the new dates and status cause.
                await NotifySearchEnginesAsync(entity, wasPubliclyListed, contentChanged: false);
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Unlike Create and Update, tag names here are matched exactly as given, with no
        /// lowercasing. The method returns the stored tags for all requested names, creating any
        /// that are missing.
        /// </summary>
        private async Task<List<Tag>> UpdateJobPostTags(List<JobPostTagModel> postTags, int createdBy, string createdByUserName)
        {
            var results = new List<Tag>();

            // Lấy danh sách Tag Name từ postTags
            var tagNames = postTags.Select(t => t.Name).ToList();

            // Truy vấn để lấy các Tag đã có trong DB
            var existingTags = _tagRepository.Query()
                .Where(t => tagNames.Contains(t.Name)) // Lọc các Tag có tên trong tagNames
                .ToList();

            // Lấy tên của các Tag đã có trong DB để so sánh
            var existingTagNames = existingTags.Select(t => t.Name).ToList();

            // Tìm các Tag chưa có trong DB và thêm vào
            var newTagNames = tagNames.Except(existingTagNames).ToList();

            var currentTime = DateTimeHelper.CurrentTime();
            if (newTagNames.Any())
            {
                var newTags = new List<Tag>();
                foreach (var newtagName in newTagNames)
                {
                    // Each new tag gets its own slug from the URL record service with record id 0,
                    // as a new job post does in Create.
                    var slug = StringHelper.NormalizeUrl(newtagName);
                    var genSlug = await _urlRecordService.GenerateUrlRecord(slug, UrlEntityType.Tag, 0);
                    slug = genSlug;
                    var tag = new Tag()
                    {
                        Name = newtagName,
                        Description = "",
                        UrlRecord = new UrlRecord()
                        {
                            MetaTitle = newtagName,
                            MetaDescription = newtagName,
                            MetaKeywords = newtagName + "," + StringHelper.Unsigned(newtagName),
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
                    newTags.Add(tag);

                }
                // All new tags and their UrlRecords are inserted in one call after the loop, not
                // one at a time.
                await _tagRepository.InsertAsync(newTags);


                // Truy vấn để lấy các Tag đã có trong DB
                existingTags = _tagRepository.Query()
                    .Where(t => tagNames.Contains(t.Name)) // Lọc các Tag có tên trong tagNames
                    .ToList();
                results = existingTags;
            }
            else
            {
                // When every name already exists, the first query result is returned as it is.
                results = existingTags;
            }

            return results;
        }
        #endregion

    }
}

/*
 * Manages CallPath records, each linked to a CallPathVersion, through two repositories. It loads a
 * single path by id and routes a model to insert or update according to its Id. It deletes a path
 * after loading it, and runs a paged search filtered by keyword, version, build and creation date.
 * It can also copy every path of one version into another, and list paths for a version and build
 * or, with no filter, for the version flagged as default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Settings;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Settings;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;
using Lada.Framework.Data.Domains.BaseEntities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings
{
    /// <summary>
    /// Service implementation for CallPath operations
    /// </summary>
    public class CallPathService : ICallPathService
    {
        /// <summary>
        /// Queries on this repository in GetByIdAsync, SearchAsync and GetAllAsync include the
        /// CallPathVersion navigation so version fields can be filtered on or mapped.
        /// </summary>
        private readonly IRepository<CallPath> _callPathRepository;
        /// <summary>
        /// Only read here: it checks that versions exist in CopyToVersionAsync and finds the
        /// default version in GetAllAsync.
        /// </summary>
        private readonly IRepository<CallPathVersion> _callPathVersionRepository;
        private const string EntityName = "CallPath";

        /// <summary>
        /// Constructor
        /// </summary>
        public CallPathService(IRepository<CallPath> callPathRepository, IRepository<CallPathVersion> callPathVersionRepository)
        {
            _callPathRepository = callPathRepository;
            _callPathVersionRepository = callPathVersionRepository;
        }

        /// <summary>
        /// Lấy CallPath theo ID
        /// </summary>
        public async Task<CallPathModel> GetByIdAsync(int id)
        {
            // An empty model, not null, is returned both for a non-positive id and for an id with
            // no matching row.
            var result = new CallPathModel();

            if (id <= 0)
            {
                return result;
            }

            // Include loads the related CallPathVersion in the same query as the path itself.
            var item = await _callPathRepository.Query()
                .Include(x => x.CallPathVersion)
                .FirstOrDefaultAsync(c => c.Id == id);
            if (item == null || item.Id <= 0)
            {
                return result;
            }

            return item.ToModel();
        }

        /// <summary>
        /// Thêm mới hoặc cập nhật CallPath
        /// </summary>
        public async Task<BaseResult> CreateOrUpdateAsync(CallPathModel callPath)
        {
            try
            {
                // The null check sits inside the try, so a null model comes back as an Error
                // result carrying the exception message instead of throwing to the caller.
                ArgumentNullException.ThrowIfNull(callPath);

                var entity = callPath.MapTo<CallPathModel, CallPath>();

                // A positive Id selects an update and anything else an insert. For example, a
                // model with Id 7 goes to UpdateAsync, while one with Id 0 goes to CreateAsync.
                if (entity.Id > 0)
                {
                    return await UpdateAsync(entity);
                }
                else
                {
                    return await CreateAsync(entity);
                }
            }
            catch (Exception ex)
            {
                return new BaseResult { Result = Result.Error, Message = ex.Message };
            }
        }

        /// <summary>
        /// Cập nhật CallPath
        /// </summary>
        private async Task<BaseResult> UpdateAsync(CallPath callPath)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(callPath);

                // The mapped entity is handed to the repository as is, without first loading the
                // stored row.
                await _callPathRepository.UpdateAsync(callPath);

                return new BaseResult { Result = Result.Ok };
            }
            catch (Exception ex)
            {
                return new BaseResult { Result = Result.Error, Message = ex.Message };
            }
        }

        /// <summary>
        /// Thêm mới CallPath
        /// </summary>
        private async Task<BaseResult> CreateAsync(CallPath callPath)
        {
            try
            {
                ArgumentNullException.ThrowIfNull(callPath);

                // The entity arrives from CreateOrUpdateAsync with an Id of zero or less, and the
                // repository inserts it as a new row.
                await _callPathRepository.InsertAsync(callPath);

                return new BaseResult { Result = Result.Ok };
            }
            catch (Exception ex)
            {
                return new BaseResult { Result = Result.Error, Message = ex.Message };
            }
        }

        /// <summary>
        /// Xóa CallPath
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int id)
        {
            // Invalid or missing ids yield Error, while a repository failure or exception yields
            // Fail. On success the result is returned as constructed, with no Result assigned
            // here.
            var result = new BaseResult();

            // Kiểm tra ID hợp lệ
            if (id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Yêu cầu xóa không hợp lệ";
                return result;
            }

            // Tìm entity cần xóa theo ID
            var callPath = await _callPathRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == id);

            // Kiểm tra entity có tồn tại không
            if (callPath == null || callPath.Id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy danh mục yêu cầu";
                return result;
            }

            // Only the common-field update and the delete are inside the try, so an exception from
            // the lookup query above reaches the caller unhandled.
            try
            {
                // Cập nhật thông tin Common
                callPath = callPath.UpdateCommonInt();

                // Thực hiện xóa
                var success = await _callPathRepository.DeleteAsync(callPath);
                // The repository's return value is treated as an affected count, and zero or less
                // is reported as Fail.
                if (success <= 0)
                {
                    result.Result = Result.Fail;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                // Unlike the other methods, which report ex.Message, this keeps the full
                // ex.ToString() text, stack trace included.
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Tìm kiếm CallPath với phân trang
        /// </summary>
        public async Task<SmartTableResult<CallPathItem>> SearchAsync(SmartTableParam param)
        {
            // Filters below are appended as successive Where calls, so they combine with AND and
            // run as one query when the result is paged.
            IQueryable<CallPath> query = _callPathRepository.Query().Include(x => x.CallPathVersion);

            // Xử lý PredicateObject tùy chỉnh
            if (param?.Search?.PredicateObject != null)
            {
                var predicate = param.Search.PredicateObject;

                if (predicate != null)
                {
                    // Keyword search - tìm trong Name, RelativePath, Description, và CallPathVersion fields
                    if (predicate["Keyword"] != null)
                    {
                        // The keyword is trimmed and lowercased, so " Login " becomes "login".
                        // Name, RelativePath and Description are lowercased before Contains, but
                        // Version, Build and Domain are compared as stored against the lowered
                        // keyword.
                        string keyword = predicate["Keyword"]?.ToString()?.Trim()?.ToLower() ?? string.Empty;
                        if (!string.IsNullOrEmpty(keyword))
                        {
                            query = query.Where(x =>
                                (x.Name != null && x.Name.ToLower().Contains(keyword)) ||
                                (x.RelativePath != null && x.RelativePath.ToLower().Contains(keyword)) ||
                                (x.Description != null && x.Description.ToLower().Contains(keyword)) ||
                                (x.CallPathVersion != null && (
                                    x.CallPathVersion.Version.Contains(keyword) ||
                                    x.CallPathVersion.Build.Contains(keyword) ||
                                    x.CallPathVersion.Domain.Contains(keyword)
                                ))
                            );
                        }
                    }

                    // Filter by CallPathVersion.Version
                    if (predicate["Version"] != null)
                    {
                        // Version and Build are exact equality matches after trimming, with case
                        // kept as given.
                        string version = predicate["Version"]?.ToString()?.Trim() ?? string.Empty;
                        if (!string.IsNullOrEmpty(version))
                        {
                            query = query.Where(x => x.CallPathVersion != null && x.CallPathVersion.Version == version);
                        }
                    }

                    // Filter by CallPathVersion.Build
                    if (predicate["Build"] != null)
                    {
                        string build = predicate["Build"]?.ToString()?.Trim() ?? string.Empty;
                        if (!string.IsNullOrEmpty(build))
                        {
                            query = query.Where(x => x.CallPathVersion != null && x.CallPathVersion.Build == build);
                        }
                    }

                    // Filter by CreatedStart/CreatedEnd (CreatedTime from BaseEntity)
                    if (predicate["CreatedStart"] != null && predicate["CreatedEnd"] != null)
                    {
                        // The date filter applies only when both bounds are present and both
                        // parse, and a missing or unparsable bound drops it entirely.
                        if (DateTimeOffset.TryParse(predicate["CreatedStart"]?.ToString(), out DateTimeOffset createdStart))
                        {
                            if (DateTimeOffset.TryParse(predicate["CreatedEnd"]?.ToString(), out DateTimeOffset createdEnd))
                            {
                                // Both bounds are moved to local time and widened to whole days,
                                // from the start of the first day to the end of the last, so a
                                // single-day range covers that entire day.
                                var startDate = createdStart.ToLocalTime().DateTime.StartOfDay();
                                var endDate = createdEnd.ToLocalTime().DateTime.EndOfDay();

                                // Apply date filter on CreatedTime from BaseEntity
                                query = query.Where(x => x.CreatedTime >= startDate && x.CreatedTime <= endDate);
                            }
                        }
                    }
                }
            }

            // A null param skips every filter above and is replaced here so paging and sorting
            // have an object to work with.
            param ??= new SmartTableParam();

            // Tạo sort mặc định
            if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                // With no sort given, results come highest Id first.
                param.Sort = new Sort
                {
                    Predicate = "Id",
                    Reverse = true
                };
            }

            // Sử dụng extension method ToSmartTableResultAsync
            return await query.ToSmartTableResultAsync(param, x => x.ToItem());
        }

        /// <summary>
        /// Copy tất cả CallPath từ version nguồn sang version đích
        /// </summary>
        public async Task<BaseResult> CopyToVersionAsync(int sourceVersionId, int targetVersionId, int updatedBy, string updatedByUserName)
        {
            // Invalid input and missing data yield Error, and any exception yields Fail.
            var result = new BaseResult { };

            try
            {
                // Validate input parameters
                if (sourceVersionId <= 0 || targetVersionId <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "SourceVersionId và TargetVersionId phải lớn hơn 0.";
                    return result;
                }

                // Copying a version onto itself is rejected before any lookups run.
                if (sourceVersionId == targetVersionId)
                {
                    result.Result = Result.Error;
                    result.Message = "Version nguồn và version đích không được giống nhau.";
                    return result;
                }

                // Kiểm tra version nguồn có tồn tại không
                var sourceVersion = await _callPathVersionRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == sourceVersionId);

                if (sourceVersion == null)
                {
                    result.Result = Result.Error;
                    result.Message = $"Không tìm thấy version nguồn với Id = {sourceVersionId}.";
                    return result;
                }

                // Kiểm tra version đích có tồn tại không
                var targetVersion = await _callPathVersionRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == targetVersionId);

                if (targetVersion == null)
                {
                    result.Result = Result.Error;
                    result.Message = $"Không tìm thấy version đích với Id = {targetVersionId}.";
                    return result;
                }


                // Lấy tất cả CallPath từ version nguồn
                var sourceCallPaths = await _callPathRepository.Query()
                    .Where(x => x.CallPathVersionId == sourceVersionId)
                    .ToListAsync();

                // A source version with no paths is reported as Error rather than as an empty
                // success.
                if (!sourceCallPaths.Any())
                {
                    result.Result = Result.Error;
                    result.Message = $"Version nguồn (Id = {sourceVersionId}) không có CallPath nào để copy.";
                    return result;
                }

                // Tạo CallPath mới cho version đích
                foreach (var sourceCallPath in sourceCallPaths)
                {
                    // Only Name, RelativePath and Description are carried over, plus the target
                    // version id and the updater fields. Id is left at its default so each row
                    // inserts as new. Nothing checks the target for existing paths, so repeating
                    // the copy adds another full set.
                    var newCallPath = new CallPath
                    {
                        Name = sourceCallPath.Name,
                        RelativePath = sourceCallPath.RelativePath,
                        Description = sourceCallPath.Description,
                        CallPathVersionId = targetVersionId,
                        UpdatedBy = updatedBy,
                        UpdatedByUserName = updatedByUserName
                    };

                    // Rows are inserted one by one, and if an insert throws, the catch returns
                    // Fail without removing rows already inserted by this loop.
                    await _callPathRepository.InsertAsync(newCallPath);
                }

                result.Result = Result.Ok;
                // The message reports the number of source rows. For example, 12 source paths give
                // a success message naming 12 and both version strings.
                result.Message = $"Đã copy {sourceCallPaths.Count} CallPath từ version '{sourceVersion.Version}' sang version '{targetVersion.Version}' thành công.";
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Lấy tất cả CallPath với filter theo version và build
        /// </summary>
        public async Task<List<CallPathGetAllItem>> GetAllAsync(string? version = null, string? build = null)
        {
            // Version and build values are matched exactly and are not trimmed, unlike in
            // SearchAsync, and whitespace-only values count as absent.
            IQueryable<CallPath> query = _callPathRepository.Query().Include(x => x.CallPathVersion);

            // Áp dụng filter nếu có version hoặc build
            if (!string.IsNullOrWhiteSpace(version) || !string.IsNullOrWhiteSpace(build))
            {
                // When both are given they combine with AND, and either one alone filters by
                // itself.
                if (!string.IsNullOrWhiteSpace(version))
                {
                    query = query.Where(x => x.CallPathVersion != null && x.CallPathVersion.Version == version);
                }

                if (!string.IsNullOrWhiteSpace(build))
                {
                    query = query.Where(x => x.CallPathVersion != null && x.CallPathVersion.Build == build);
                }
            }
            else
            {
                // Nếu không có filter, lấy version mặc định (IsDefault = true)
                var defaultVersion = await _callPathVersionRepository.Query()
                    .FirstOrDefaultAsync(x => x.IsDefault);

                // If no version is flagged as default, no filter is added and every CallPath is
                // returned. If several are flagged, FirstOrDefaultAsync takes whichever row the
                // unordered query yields first.
                if (defaultVersion != null)
                {
                    query = query.Where(x => x.CallPathVersionId == defaultVersion.Id);
                }
            }

            // Mapping sang CallPathGetAllItem
            var result = await query.Select(x => x.ToGetAllItem()).ToListAsync();

            return result;
        }
    }
}

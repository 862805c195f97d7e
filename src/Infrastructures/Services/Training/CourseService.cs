/*
 * Manages training courses and the permission rows that restrict who may see them. Admin listing
 * (Search) pages and filters every stored course. GetAll returns only activated, non-deleted
 * courses the given user may see. CreateOrUpdate, Delete and the permission methods write through
 * the two repositories. A course with no permission rows counts as open to every user, so the rows
 * written by UpdateCoursePermissions directly decide what GetAll returns.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Training;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Training;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Training;

/// <summary>
/// Course service built on a course repository and a course-permission repository, with role and
/// user lookups used only for visibility checks in GetAll.
/// </summary>
public class CourseService : ICourseService
{
    private readonly IRepository<TrainingCourse> _courseRepository;
    /// <summary>
    /// Link rows between a course and a permission; the set of rows for one course is its
    /// visibility list.
    /// </summary>
    private readonly IRepository<TrainingCoursePermission> _coursePermissionRepository;
    /// <summary>
    /// Supplies role names per user id; only the Founder check in GetAll uses it.
    /// </summary>
    private readonly IUserRoleResolver _roleResolver;
    /// <summary>
    /// Used in GetAll to read the user's single PermissionId.
    /// </summary>
    private readonly UserManager<User> _userManager;

    public CourseService(
        IRepository<TrainingCourse> courseRepository,
        IRepository<TrainingCoursePermission> coursePermissionRepository,
        IUserRoleResolver roleResolver,
        UserManager<User> userManager)
    {
        _courseRepository = courseRepository;
        _coursePermissionRepository = coursePermissionRepository;
        _roleResolver = roleResolver;
        _userManager = userManager;
    }

    /// <summary>
    /// Loads courses with their non-deleted sections and lessons and their permission links,
    /// applies the optional filters, then pages the result through the smart-table helper and maps
    /// each course with ToItem.
    /// </summary>
    public async Task<SmartTableResult<CourseItem>> Search(SmartTableParam param)
    {
        var query = _courseRepository.Query()
            .Include(c => c.Sections.Where(s => !s.IsDeleted))
            .ThenInclude(s => s.Lessons.Where(l => !l.IsDeleted))
            .Include(c => c.CoursePermissions)
            .ThenInclude(cp => cp.Permission)
            .AsQueryable();

        if (param.Search.PredicateObject is not null)
        {
            if (param.Search.PredicateObject.Keyword != null)
            {
                string keyword = param.Search.PredicateObject.Keyword;
                // Trimmed and lowercased so that, with the lowercased columns, matching ignores
                // case: "  WEB " matches a title "Intro to Web".
                keyword = keyword.Trim().ToLower();
                query = query.Where(c =>
                    c.Title.ToLower().Contains(keyword) ||
                    c.CourseCode.ToLower().Contains(keyword) ||
                    c.Description.ToLower().Contains(keyword));
            }

            if (param.Search.PredicateObject.Status != null)
            {
                CourseStatus status = param.Search.PredicateObject.Status;
                query = query.Where(c => c.Status == status);
            }

            if (param.Search.PredicateObject.PermissionId != null)
            {
                int permissionId = param.Search.PredicateObject.PermissionId;
                // Keeps a course only if one of its permission links equals the requested id;
                // courses with no links are dropped here, unlike in GetAll.
                query = query.Where(c => c.CoursePermissions.Any(cp => cp.PermissionId == permissionId));
            }
        }

        // Replaces any sort the caller sent, so results are always ordered by SortOrder ascending.
        param.Sort = new Sort { Predicate = "SortOrder", Reverse = false };

        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        return result;
    }

    /// <summary>
    /// Courses visible to a user, ordered by SortOrder and projected in the query so that section
    /// and lesson counts are computed by the database.
    /// </summary>
    public async Task<List<CourseItem>> GetAll(int userId)
    {
        var userRoles = await _roleResolver.GetRolesAsync(userId);
        // A Founder role, matched in any letter case, bypasses the permission filter entirely.
        var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        var query = _courseRepository.Query()
            .Where(c => c.Status == CourseStatus.Activated && !c.IsDeleted)
            .AsQueryable();

        if (!isFounder)
        {
            var user = await _userManager.FindByIdAsync(userId.ToString());
            var userPermissionId = user?.PermissionId;

            // Example: a course linked to permissions 3 and 5 is shown to a user with PermissionId
            // 5 but hidden from one with 4. A course with no links is shown to both.
            if (userPermissionId.HasValue && userPermissionId > 0)
            {
                query = query.Where(c =>
                    !c.CoursePermissions.Any() ||
                    c.CoursePermissions.Any(cp => cp.PermissionId == userPermissionId.Value));
            }
            else
            {
                // Covers a user who is not found or has a null, zero or negative PermissionId:
                // only courses with no permission links remain.
                query = query.Where(c => !c.CoursePermissions.Any());
            }
        }

        // Section and lesson counts skip deleted rows, and a lesson under a deleted section is not
        // counted. CreatedTime becomes day/month/year 24-hour text, or an empty string when unset.
        var courses = await query
            .OrderBy(c => c.SortOrder)
            .Select(c => new CourseItem
            {
                Id = c.Id,
                Title = c.Title,
                Description = c.Description,
                ThumbnailUrl = c.ThumbnailUrl,
                TotalHours = c.TotalHours,
                CourseCode = c.CourseCode,
                Status = c.Status,
                SortOrder = c.SortOrder,
                SectionCount = c.Sections.Count(s => !s.IsDeleted),
                LessonCount = c.Sections
                    .Where(s => !s.IsDeleted)
                    .SelectMany(s => s.Lessons)
                    .Count(l => !l.IsDeleted),
                CreatedByUserName = c.CreatedByUserName,
                CreatedTime = c.CreatedTime.HasValue
                    ? c.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm")
                    : ""
            })
            .ToListAsync();

        return courses;
    }

    /// <summary>
    /// Returns null rather than throwing when no course has the id.
    /// </summary>
    public async Task<CourseModel> GetById(int courseId)
    {
        var course = await _courseRepository.Query()
            .FirstOrDefaultAsync(c => c.Id == courseId);

        if (course == null)
        {
            return null;
        }

        return course.ToModel();
    }

    /// <summary>
    /// An id above zero means update, otherwise insert. Update audit fields are stamped from the
    /// model's UpdatedBy values before either path.
    /// </summary>
    public async Task<CourseResult> CreateOrUpdate(CourseModel model)
    {
        var result = new CourseResult();

        var entity = model.ToEntity();
        entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

        if (entity.Id > 0)
        {
            var existing = await _courseRepository.Query().FirstOrDefaultAsync(c => c.Id == entity.Id);
            if (existing == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy khóa học.";
                return result;
            }

            // Only these fields are copied onto the loaded entity, so creation audit data,
            // deletion state and child sections stay as stored.
            existing.Title = entity.Title;
            existing.Description = entity.Description;
            existing.ThumbnailUrl = entity.ThumbnailUrl;
            existing.TotalHours = entity.TotalHours;
            existing.CourseCode = entity.CourseCode;
            existing.Status = entity.Status;
            existing.SortOrder = entity.SortOrder;
            existing.UpdatedTime = entity.UpdatedTime;
            existing.UpdatedBy = entity.UpdatedBy;
            existing.UpdatedByUserName = entity.UpdatedByUserName;

            await _courseRepository.UpdateAsync(existing);
            result.Id = existing.Id;
            result.Message = "Cập nhật khóa học thành công.";
        }
        else
        {
            await _courseRepository.InsertAsync(entity);
            // Read after the insert so the result carries the key the insert assigned.
            result.Id = entity.Id;
            result.Message = "Tạo khóa học thành công.";
        }

        return result;
    }

    /// <summary>
    /// Reports an error result when the course is missing; otherwise hands the entity to the
    /// repository's delete.
    /// </summary>
    public async Task<BaseResult> Delete(int courseId)
    {
        var result = new BaseResult();

        var course = await _courseRepository.Query().FirstOrDefaultAsync(c => c.Id == courseId);
        if (course == null)
        {
            result.Result = Result.Error;
            result.Message = "Không tìm thấy khóa học.";
            return result;
        }

        await _courseRepository.DeleteAsync(course);
        result.Message = "Xóa khóa học thành công.";
        return result;
    }

    /// <summary>
    /// Returns the permission ids linked to a course; an empty list means the course is open to all
    /// users in GetAll.
    /// </summary>
    public async Task<List<int>> GetCoursePermissions(int courseId)
    {
        var permissionIds = await _coursePermissionRepository.Query()
            .Where(cp => cp.CourseId == courseId)
            .Select(cp => cp.PermissionId)
            .ToListAsync();

        return permissionIds;
    }

    /// <summary>
    /// Replaces a course's whole permission set: existing links are removed, then one link per
    /// given id is inserted. A null or empty list leaves the course unrestricted. A repeated id
    /// produces repeated rows.
    /// </summary>
    public async Task<BaseResult> UpdateCoursePermissions(int courseId, List<int> permissionIds)
    {
        var result = new BaseResult();

        try
        {
            var existingPermissions = _coursePermissionRepository.Query()
                .Where(cp => cp.CourseId == courseId);

            // The query is executed here only to skip the remove call when there is nothing to
            // delete.
            if (existingPermissions.Any())
            {
                await _coursePermissionRepository.RemoveAsync(existingPermissions);
            }

            if (permissionIds != null && permissionIds.Any())
            {
                var newPermissions = permissionIds.Select(pid => new TrainingCoursePermission
                {
                    CourseId = courseId,
                    PermissionId = pid,
                    CreatedTime = DateTimeOffset.UtcNow,
                    UpdatedTime = DateTimeOffset.UtcNow
                }).ToList();

                await _coursePermissionRepository.InsertAsync(newPermissions);
            }

            result.Message = "Cập nhật quyền khóa học thành công.";
        }
        catch (Exception ex)
        {
            // Any exception becomes an Exception result whose message holds the full exception
            // text, so callers must inspect the result rather than catch.
            result.Result = Result.Exception;
            result.Message = ex.ToString();
        }

        return result;
    }
}

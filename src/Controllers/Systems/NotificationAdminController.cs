/*
 * Exposes admin-only HTTP endpoints, limited to the Founder and Admin roles, for notification
 * categories, admin sends and send history. Category listing, search, create, update and soft
 * delete work directly on the EF Core context. Sending is handed to the notification service.
 * Category reads and duplicate checks skip rows marked IsDeleted. Create, update and delete stamp
 * audit fields from the calling user and persist only when SaveChangesAsync runs at the end of
 * each action.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Notifications;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Controllers.Systems;

/// <summary>
/// Admin API for notification management
/// </summary>
[Route("api/NotificationAdmin")]
[ApiController]
[Authorize(Roles = "Founder,Admin")]
public class NotificationAdminController : ControllerBase
{
    /// <summary>
    /// Used only by SendNotification; every other action goes straight to the context.
    /// </summary>
    private readonly INotificationService _notificationService;
    private readonly LadaDbContext _context;

    public NotificationAdminController(
        INotificationService notificationService,
        LadaDbContext context)
    {
        _notificationService = notificationService;
        _context = context;
    }

    #region Notification Categories Management

    /// <summary>
    /// Get all notification categories
    /// </summary>
    [HttpGet("Categories")]
    public async Task<IActionResult> GetCategories()
    {
        // The Select is translated to SQL, so only the DTO columns are read. Soft-deleted
        // categories are left out, but inactive ones are kept.
        var categories = await _context.NotificationCategories
            .Where(c => !c.IsDeleted)
            .OrderBy(c => c.SortOrder)
            .Select(c => new NotificationCategoryDto
            {
                Id = c.Id,
                SystemName = c.SystemName,
                DisplayName = c.DisplayName,
                Description = c.Description,
                GroupName = c.GroupName,
                GroupDisplayName = c.GroupDisplayName,
                Icon = c.Icon,
                Color = c.Color,
                DefaultPriority = c.DefaultPriority,
                DefaultTitleTemplate = c.DefaultTitleTemplate,
                DefaultContentTemplate = c.DefaultContentTemplate,
                DefaultActionUrlTemplate = c.DefaultActionUrlTemplate,
                TargetAudience = c.TargetAudience,
                IsActive = c.IsActive,
                SortOrder = c.SortOrder
            })
            .ToListAsync();

        return Ok(categories);
    }

    /// <summary>
    /// Search categories with smart table pagination
    /// </summary>
    [HttpPost("Categories/Search")]
    public async Task<IActionResult> SearchCategories([FromBody] SmartTableParam param)
    {
        var query = _context.NotificationCategories.AsQueryable().Where(c => !c.IsDeleted);

        // Apply search filters
        if (param.Search?.PredicateObject != null)
        {
            var pred = param.Search.PredicateObject;
            // When both keys are present, "Keyword" wins and "globalSearch" is ignored.
            var searchKeywordKey = pred.ContainsKey("Keyword") ? "Keyword" : pred.ContainsKey("globalSearch") ? "globalSearch" : null;
            if (searchKeywordKey != null)
            {
                // The keyword and the columns are both lowercased, which makes the match
                // case-insensitive. A null or empty value applies no keyword filter at all.
                string kw = pred[searchKeywordKey]?.ToString()?.ToLower();
                if (!string.IsNullOrEmpty(kw))
                {
                    query = query.Where(c => c.SystemName.ToLower().Contains(kw) ||
                                             c.DisplayName.ToLower().Contains(kw) ||
                                             c.GroupName.ToLower().Contains(kw) ||
                                             c.GroupDisplayName.ToLower().Contains(kw));
                }
            }

            // GroupName is an exact, case-sensitive comparison in C#, unlike the keyword search;
            // an empty value adds no filter.
            if (pred.ContainsKey("GroupName"))
            {
                string groupName = pred["GroupName"]?.ToString();
                if (!string.IsNullOrEmpty(groupName))
                {
                    query = query.Where(c => c.GroupName == groupName);
                }
            }

            if (pred.ContainsKey("IsActive"))
            {
                string isActiveStr = pred["IsActive"]?.ToString();
                // bool.TryParse accepts only "true" or "false" in any letter case. Any other
                // value, such as "1", is silently dropped and adds no filter.
                if (bool.TryParse(isActiveStr, out var isActive))
                {
                    query = query.Where(c => c.IsActive == isActive);
                }
            }
        }

        // Count total
        var numberOfRecords = await query.CountAsync();

        // Pagination
        var pageSize = param.Pagination?.PageSize > 0 ? param.Pagination.PageSize : 25;
        // Start is a zero-based row offset, not a page number.
        var start = param.Pagination?.Start ?? 0;
        // For example, 51 records with pageSize 25 gives ceil(2.04) = 3 pages, and 0 records gives
        // 0 pages.
        var numberOfPages = (int)Math.Ceiling(numberOfRecords / (double)pageSize);

        // ThenBy(Id) breaks SortOrder ties with a fixed order. Without it, Skip/Take could repeat
        // or skip rows between pages.
        var rows = await query
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Id)
            .Skip(start)
            .Take(pageSize)
            .Select(c => new
            {
                c.Id,
                c.SystemName,
                c.DisplayName,
                c.Description,
                c.GroupName,
                c.GroupDisplayName,
                c.Icon,
                c.Color,
                c.DefaultPriority,
                c.DefaultTitleTemplate,
                c.DefaultContentTemplate,
                c.DefaultActionUrlTemplate,
                c.TargetAudience,
                c.IsActive,
                c.SortOrder,
                c.CreatedTime,
                c.CreatedByUserName,
                c.UpdatedTime,
                c.UpdatedByUserName
            })
            .ToListAsync();

        // From is 1-based and To is capped at the total. With start 50, pageSize 25 and 51
        // records, From = 51 and To = min(75, 51) = 51. With no records, From = 1 and To = 0.
        return Ok(new SmartTableResult<object>
        {
            Items = rows,
            TotalRecord = numberOfRecords,
            NumberOfPages = numberOfPages,
            From = start + 1,
            To = Math.Min(start + pageSize, numberOfRecords),
            LastPage = numberOfPages
        });
    }

    /// <summary>
    /// Create a new notification category
    /// </summary>
    [HttpPost("Categories")]
    public async Task<IActionResult> CreateCategory([FromBody] NotificationCategoryModel model)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // Check for duplicate system name
        var exists = await _context.NotificationCategories
            .AnyAsync(c => c.SystemName == model.SystemName && !c.IsDeleted);
        // Only non-deleted categories count here, so the SystemName of a soft-deleted category can
        // be reused.
        if (exists)
            return BadRequest(new { message = $"SystemName '{model.SystemName}' đã tồn tại" });

        // The returned user's UserId and UserName feed the Created* audit fields below.
        var currentUser = UserHelper.GetCurrentUser(User);

        var category = new Lada.Framework.Data.Domains.Notifications.NotificationCategory
        {
            SystemName = model.SystemName,
            DisplayName = model.DisplayName,
            Description = model.Description,
            GroupName = model.GroupName,
            GroupDisplayName = model.GroupDisplayName,
            Icon = model.Icon,
            Color = model.Color,
            DefaultPriority = model.DefaultPriority,
            DefaultTitleTemplate = model.DefaultTitleTemplate,
            DefaultContentTemplate = model.DefaultContentTemplate,
            DefaultActionUrlTemplate = model.DefaultActionUrlTemplate,
            TargetAudience = model.TargetAudience,
            IsActive = model.IsActive,
            SortOrder = model.SortOrder,
            CreatedTime = DateTimeHelper.CurrentTime(),
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName
        };

        // Add only marks the entity for insert; nothing is written until SaveChangesAsync.
        _context.NotificationCategories.Add(category);
        await _context.SaveChangesAsync();

        // category.Id is read after the save, so it carries any key the database generated.
        return Ok(new { success = true, id = category.Id });
    }

    /// <summary>
    /// Update a notification category
    /// </summary>
    [HttpPut("Categories/{id}")]
    public async Task<IActionResult> UpdateCategory(int id, [FromBody] NotificationCategoryModel model)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        // FindAsync does not look at IsDeleted, so a soft-deleted category is found and updated
        // here. Its IsDeleted flag is not touched, so it stays deleted.
        var category = await _context.NotificationCategories.FindAsync(id);
        if (category == null)
            return NotFound("Không tìm thấy loại thông báo");

        // Check for duplicate system name (excluding current)
        var exists = await _context.NotificationCategories
            .AnyAsync(c => c.SystemName == model.SystemName && c.Id != id && !c.IsDeleted);
        // The duplicate check excludes this category's own Id, so saving with an unchanged
        // SystemName passes.
        if (exists)
            return BadRequest(new { message = $"SystemName '{model.SystemName}' đã được sử dụng" });

        var currentUser = UserHelper.GetCurrentUser(User);

        // Every editable field is overwritten from the model, so a field the client leaves out is
        // replaced by the model's value rather than kept. CreatedTime and CreatedBy are left as
        // they were.
        category.SystemName = model.SystemName;
        category.DisplayName = model.DisplayName;
        category.Description = model.Description;
        category.GroupName = model.GroupName;
        category.GroupDisplayName = model.GroupDisplayName;
        category.Icon = model.Icon;
        category.Color = model.Color;
        category.DefaultPriority = model.DefaultPriority;
        category.DefaultTitleTemplate = model.DefaultTitleTemplate;
        category.DefaultContentTemplate = model.DefaultContentTemplate;
        category.DefaultActionUrlTemplate = model.DefaultActionUrlTemplate;
        category.TargetAudience = model.TargetAudience;
        category.IsActive = model.IsActive;
        category.SortOrder = model.SortOrder;
        category.UpdatedTime = DateTimeHelper.CurrentTime();
        category.UpdatedBy = currentUser.UserId;
        category.UpdatedByUserName = currentUser.UserName;

        // The entity came from FindAsync and is tracked, so change tracking picks up these
        // assignments without an Update call.
        await _context.SaveChangesAsync();

        return Ok(new { success = true });
    }

    /// <summary>
    /// Delete a notification category (soft delete)
    /// </summary>
    [HttpDelete("Categories/{id}")]
    public async Task<IActionResult> DeleteCategory(int id)
    {
        var category = await _context.NotificationCategories.FindAsync(id);
        // An already-deleted category returns 404, so a repeated delete of the same Id fails
        // instead of overwriting the audit stamp.
        if (category == null || category.IsDeleted)
            return NotFound("Không tìm thấy loại thông báo");

        var currentUser = UserHelper.GetCurrentUser(User);
        category.IsDeleted = true;
        // Clearing IsActive as well keeps the row inactive even if IsDeleted is later reset.
        category.IsActive = false;
        category.UpdatedTime = DateTimeHelper.CurrentTime();
        category.UpdatedBy = currentUser.UserId;
        category.UpdatedByUserName = currentUser.UserName;

        await _context.SaveChangesAsync();

        return Ok(new { success = true });
    }

    #endregion

    #region Send Notifications

    /// <summary>
    /// Send notification from admin
    /// </summary>
    [HttpPost("Send")]
    public async Task<IActionResult> SendNotification([FromBody] SendNotificationModel model)
    {
        if (!ModelState.IsValid)
            return BadRequest(ModelState);

        var currentUser = UserHelper.GetCurrentUser(User);
        // Returns whatever id the service produces; all targeting and delivery come from the model
        // inside the service.
        var notificationId = await _notificationService.SendFromAdminAsync(model, currentUser.UserId);

        return Ok(new { success = true, notificationId });
    }

    #endregion

    #region Notification History

    /// <summary>
    /// Get sent notifications history
    /// </summary>
    [HttpGet("History")]
    public async Task<IActionResult> GetHistory(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        [FromQuery] string? categorySystemName = null)
    {
        // Unlike category queries, this has no IsDeleted or sender filter, so it covers every
        // notification.
        var query = _context.Notifications
            .Include(n => n.Category)
            .AsQueryable();

        if (!string.IsNullOrEmpty(categorySystemName))
        {
            // Filters on the related category's SystemName, which the query translates into a
            // join.
            query = query.Where(n => n.Category.SystemName == categorySystemName);
        }

        // The total is counted after the category filter but before paging, so it reflects every
        // matching notification.
        var totalCount = await query.CountAsync();

        // Page is 1-based and results are newest first: page 3 with pageSize 20 skips 40 rows.
        // RecipientCount counts all UserNotifications for each notification and ReadCount counts
        // those with IsRead set, both computed in the query.
        var notifications = await query
            .OrderByDescending(n => n.CreatedTime)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(n => new
            {
                n.Id,
                n.Title,
                n.Content,
                n.Priority,
                n.Scope,
                n.ScopeValue,
                n.Status,
                n.SentAt,
                n.ScheduledAt,
                n.SenderId,
                n.CreatedTime,
                CategorySystemName = n.Category.SystemName,
                CategoryDisplayName = n.Category.DisplayName,
                RecipientCount = n.UserNotifications.Count,
                ReadCount = n.UserNotifications.Count(un => un.IsRead)
            })
            .ToListAsync();

        // Returns the raw total and echoes the paging inputs, but no page count. Callers derive it
        // themselves, unlike the SmartTable result from SearchCategories.
        return Ok(new
        {
            items = notifications,
            totalCount,
            page,
            pageSize
        });
    }

    #endregion
}

/*
 * Fills admin list rows in place with their unit's name, an update flag from
 * InternalNewsAccessRules.CanUpdate and a duplicate-title mark. It uses one lookup of department
 * names and one query counting same-unit, same-title posts.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public partial class InternalNewsAdminService : IInternalNewsAdminService
{
    /// <summary>
    /// Gắn thông tin cho từng mục trên danh sách: tên đơn vị, có quyền cập nhật
    /// không và nhắc do trùng tiêu đề. Nhắc trùng chỉ mang thông tin, không chặn cập nhật.
    /// </summary>
    private async Task AttachUpdateConditionsAsync(IEnumerable<InternalNewsAdminListItem> items)
    {
        // Materialized once because the rows are enumerated twice, for their ids and in the update
        // loop.
        var itemList = items.ToList();

        // Only Department units that are not SystemInactive are named, so a row whose unit is
        // missing here gets a null AgencyName.
        var nameByAgency = await _agencies.Query()
            .AsNoTracking()
            .Where(a => a.Type == AgencyType.Department &&
                        a.Status != AgencyStatus.SystemInactive)
            .ToDictionaryAsync(a => a.Id, a => a.Name);

        var postIds = itemList.Select(i => i.Id!.Value).ToList();
        var otherPosts = _posts.Query().AsNoTracking();
        // The count is a correlated subquery for each listed post. Example: posts 1 and 2, both
        // titled A under unit 3, each count one other, so both are marked.
        var duplicates = await _posts.Query()
            .AsNoTracking()
            .Where(p => postIds.Contains(p.Id))
            .Select(p => new
            {
                PostId = p.Id,
                DuplicateCount = otherPosts.Count(o =>
                    o.Id != p.Id && o.AgencyId == p.AgencyId && o.Title == p.Title),
            })
            .ToListAsync();
        var duplicatedPostIds = duplicates
            .Where(d => d.DuplicateCount > 0)
            .Select(d => d.PostId)
            .ToHashSet();

        foreach (var item in itemList)
        {
            item.AgencyName = item.AgencyId.HasValue && nameByAgency.TryGetValue(
                item.AgencyId.Value, out var n)
                ? n
                : null;
            item.CanUpdate = InternalNewsAccessRules.CanUpdate(
                item.SelfCanReceive is true,
                item.PublisherId!.Value,
                item.PublishStatus,
                true);
            item.MatchesDuplicatedTitle = duplicatedPostIds.Contains(item.Id!.Value);
        }
    }
}

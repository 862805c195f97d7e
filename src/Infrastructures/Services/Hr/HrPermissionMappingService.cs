/*
 * Keeps the mapping from permissions to employee categories and resolves a category for a
 * permission or for a user. SaveAsync replaces the whole set: it deletes every stored mapping,
 * then inserts one new row per submitted item. The lookups chain from user to permission to
 * mapping, and fall back to EmployeeCategory.NONE whenever a link is missing.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class HrPermissionMappingService : IHrPermissionMappingService
{
    private readonly IRepository<HrPermissionMapping> _repo;
    private readonly IUserRepository<User> _userRepo;

    public HrPermissionMappingService(IRepository<HrPermissionMapping> repo, IUserRepository<User> userRepo)
    {
        _repo = repo;
        _userRepo = userRepo;
    }

    public async Task<List<DTO.Items.Hr.HrPermissionMappingItem>> GetAllAsync()
    {
        // Permission is loaded eagerly with each mapping before the conversion to items runs in
        // memory.
        var mappings = await _repo.Query()
            .Include(x => x.Permission)
            .ToListAsync();

        return mappings.Select(x => x.ToItem()).ToList();
    }

    public async Task<BaseResult> SaveAsync(UpdateHrPermissionMappingModel model, int userId)
    {
        try
        {
            // Xóa hết mapping cũ
            var existing = await _repo.Query().ToListAsync();
            // Removing every stored mapping first means any mapping left out of model.Mappings is
            // gone after the save, and an empty list clears them all.
            foreach (var item in existing)
                await _repo.DeleteAsync(item);

            // Thêm mới
            foreach (var item in model.Mappings)
            {
                // Duplicate items are inserted as separate rows; the permission lookup then
                // returns whichever matching row the query yields first.
                var mapping = new HrPermissionMapping
                {
                    Id = Guid.NewGuid(),
                    PermissionId = item.PermissionId,
                    EmployeeCategory = item.EmployeeCategory,
                };
                await _repo.InsertAsync(mapping);
            }

            return new BaseResult
            {
                Result = Lada.Framework.DTO.Result.Success,
                Message = "Cập nhật mapping thành công"
            };
        }
        catch (Exception ex)
        {
            // Failures return Fail with the raw exception message.
            return new BaseResult
            {
                Result = Lada.Framework.DTO.Result.Fail,
                Message = ex.Message
            };
        }
    }

    public async Task<EmployeeCategory> GetCategoryByPermissionIdAsync(int permissionId)
    {
        var mapping = await _repo.Query()
            .FirstOrDefaultAsync(x => x.PermissionId == permissionId);

        // A permission with no mapping yields NONE.
        return mapping == null ? EmployeeCategory.NONE : mapping.EmployeeCategory;
    }

    public async Task<EmployeeCategory> GetCategoryByUserIdAsync(int userId)
    {
        // The user is read only to get its PermissionId, so change tracking is turned off.
        var user = await _userRepo.Query()
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == userId);

        // A missing user or a user without a permission both yield NONE; otherwise the category
        // comes from that permission's mapping.
        if (user?.PermissionId != null)
            return await GetCategoryByPermissionIdAsync(user.PermissionId.Value);

        return EmployeeCategory.NONE;
    }
}

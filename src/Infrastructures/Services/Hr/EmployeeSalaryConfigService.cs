/*
 * Manages each user's salary configurations, which apply over an EffectiveFrom–EffectiveTo date
 * range, together with their revenue-tiered commission rows. The three read methods differ only in
 * which date window they select: the one configuration current today, every one overlapping a
 * month, or the full history. Each loads the user, the driver evaluation and the commission tiers
 * not marked deleted, then maps the rows to items. CreateOrUpdateAsync edits a configuration in
 * place and rebuilds its tiers, or else closes the user's open-ended configuration the day before
 * the new one starts and inserts the new configuration with its tiers.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Infrastructures;
namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public class EmployeeSalaryConfigService : IEmployeeSalaryConfigService
{
    private readonly IRepository<EmployeeSalaryConfig> _repo;
    private readonly IRepository<SalesCommissionTier> _tierRepo;
    private readonly IHrPermissionMappingService _hrPermissionMappingService;

    public EmployeeSalaryConfigService(IRepository<EmployeeSalaryConfig> repo, IRepository<SalesCommissionTier> tierRepo, IHrPermissionMappingService hrPermissionMappingService)
    {
        _repo = repo;
        _tierRepo = tierRepo;
        _hrPermissionMappingService = hrPermissionMappingService;
    }

    public async Task<EmployeeSalaryConfigItem?> GetCurrentConfigAsync(int userId)
    {
        // DateTime.Today is local midnight. Comparing EffectiveFrom against the next midnight
        // accepts a start at any time during today. For example, if today is the 10th, a setting
        // starting at 15:00 on the 10th still qualifies.
        var today = DateTime.Today;
        // If several open settings overlap, the one with the latest EffectiveFrom wins; a setting
        // that starts after today is not yet current.
        var entity = await _repo.Query()
            .Include(c => c.User)
            .Include(c => c.DriverEvaluation)
            .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
            .Where(c => c.UserId == userId && c.EffectiveFrom < today.AddDays(1) && (c.EffectiveTo == null || c.EffectiveTo >= today))
            .OrderByDescending(c => c.EffectiveFrom)
            .FirstOrDefaultAsync();
        // When no configuration covers today, the method returns null and skips the category
        // lookup.
        if (entity == null) return null;
        var resutl = entity.ToItem();
        // Only this method fills EmployeeCategoryName, through a separate lookup for each call.
        // Period and history results keep whatever ToItem gives them.
        var category = await _hrPermissionMappingService.GetCategoryByUserIdAsync(userId);
        resutl.EmployeeCategoryName = category.GetDescription();
        return resutl;
    }

    public async Task<List<EmployeeSalaryConfigItem>> GetConfigsForPeriodAsync(int userId, int month, int year)
    {
        // The month must be 1–12, or the DateTime constructor throws. With month 2 in a leap year,
        // periodEnd is day 29.
        var periodStart = new DateTime(year, month, 1);
        var periodEnd = new DateTime(year, month, DateTime.DaysInMonth(year, month));
        // A configuration is kept if it overlaps the month: it starts no later than the last day,
        // and it is open-ended or ends no earlier than the 1st. A configuration ending on the 14th
        // and its successor starting on the 15th are both returned, oldest first.
        var enities = await _repo.Query()
            .Include(c => c.User)
            .Include(c => c.DriverEvaluation)
            .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
            .Where(c => c.UserId == userId && c.EffectiveFrom <= periodEnd && (c.EffectiveTo == null || c.EffectiveTo >= periodStart))
            .OrderBy(c => c.EffectiveFrom)
            .ToListAsync();
        return enities.Select(c => c.ToItem()).ToList();
    }

    public async Task<List<EmployeeSalaryConfigItem>> GetConfigHistoryAsync(int userId)
    {
        // No date filter applies here, so all of the user's configurations come back, newest start
        // first.
        var entities = await _repo.Query()
             .Include(c => c.User)
            .Include(c => c.DriverEvaluation)
            .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
            .Where(c => c.UserId == userId)
            .OrderByDescending(c => c.EffectiveFrom)
            .ToListAsync();
        return entities.Select(c => c.ToItem()).ToList();
    }

    public async Task<BaseResult> CreateOrUpdateAsync(EmployeeSalaryConfigModel model, CurrentUser currentUser)
    {
        // An Id of Guid.Empty counts as no Id and falls through to the create path.
        if (model.Id.HasValue && model.Id != Guid.Empty)
        {
            var toUpdate = await _repo.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id.Value);
            if (toUpdate == null)
                return new BaseResult { Result = Result.NotFound, Message = "Không tìm thấy cấu hình lương" };

            // UserId is not copied, so the configuration stays with its user. Changing the dates
            // here does not adjust any neighbouring configuration, unlike the create path.
            toUpdate.SalaryMode = model.SalaryMode;
            toUpdate.BaseSalary = model.BaseSalary;
            toUpdate.HasSocialInsurance = model.HasSocialInsurance;
            toUpdate.SocialInsuranceAmount = model.SocialInsuranceAmount;
            toUpdate.DependentCount = model.DependentCount;
            toUpdate.EffectiveFrom = model.EffectiveFrom;
            toUpdate.EffectiveTo = model.EffectiveTo;
            toUpdate.DriverEvaluationId = model.DriverEvaluationId;
            toUpdate.StandardShiftHours = model.StandardShiftHours;
            toUpdate.KipFactor = model.KipFactor;
            toUpdate.KipPrice = model.KipPrice; 
            toUpdate.DefaultScorePercent = model.DefaultScorePercent;
            toUpdate.CommissionType = model.CommissionType;
            toUpdate.CommissionRate = model.CommissionRate;   
            toUpdate.TeamCommissionRate = model.TeamCommissionRate;  
            toUpdate.LunchAllowance = model.LunchAllowance;
            toUpdate.PhoneAllowance = model.PhoneAllowance;
            toUpdate.TransportAllowance = model.TransportAllowance;
            toUpdate.Note = model.Note;
            toUpdate.UpdatedBy = currentUser.UserId;
            toUpdate.UpdatedByUserName = currentUser.UserName;
            toUpdate.UpdatedTime = DateTimeOffset.UtcNow;
            await _repo.UpdateAsync(toUpdate);

            // Tiers are replaced as a whole. Every tier the query returns for this configuration
            // is deleted first. If the new commission type is not CompanyRevenueTiered, the
            // configuration ends up with no tiers.
            var existingTiers = await _tierRepo.Query()
                .Where(t => t.SalaryConfigId == toUpdate.Id)
                .ToListAsync();
            foreach (var existing in existingTiers)
                await _tierRepo.DeleteAsync(existing);

            // A null or empty tier list means no tiers are inserted.
            if (model.CommissionType == CommissionType.CompanyRevenueTiered && model.CommissionTiers?.Any() == true)
            {
                foreach (var tier in model.CommissionTiers)
                    await _tierRepo.InsertAsync(new SalesCommissionTier
                    {
                        Id = Guid.NewGuid(),
                        SalaryConfigId = toUpdate.Id,
                        MinRevenue = tier.MinRevenue,
                        MaxRevenue = tier.MaxRevenue,
                        CommissionRate = tier.CommissionRate,
                        SortOrder = tier.SortOrder
                    });
            }
            return new BaseResult { Result = Result.Ok, Message = "Cập nhật cấu hình lương thành công" };
        }
        // The create path looks for the user's open-ended configuration and takes the first match
        // if there are several.
        var active = await _repo.Query()
            .FirstOrDefaultAsync(c => c.UserId == model.UserId && c.EffectiveTo == null);
        if (active != null)
        {
            // The old configuration ends the day before the new one starts. For example, a new
            // start on the 1st sets the old EffectiveTo to the last day of the previous month.
            active.EffectiveTo = model.EffectiveFrom.AddDays(-1);
            active.UpdatedBy = currentUser.UserId;
            active.UpdatedByUserName = currentUser.UserName;
            active.UpdatedTime = DateTimeOffset.UtcNow;
            await _repo.UpdateAsync(active);
        }

        var entity = model.ToEntity();
        // The Id is assigned before the tiers are inserted, because each tier row references
        // entity.Id through SalaryConfigId.
        entity.Id = Guid.NewGuid();
        entity.CreatedBy = currentUser.UserId;
        entity.CreatedByUserName = currentUser.UserName;
        entity.CreatedTime = DateTimeOffset.UtcNow;
        await _repo.InsertAsync(entity);

        // Tier values are copied from the model as given. Each tier gets a new Guid and its own
        // SortOrder.
        if (model.CommissionType == CommissionType.CompanyRevenueTiered && model.CommissionTiers?.Any() == true)
        {
            foreach (var tier in model.CommissionTiers)
                await _tierRepo.InsertAsync(new SalesCommissionTier
                {
                    Id = Guid.NewGuid(),
                    SalaryConfigId = entity.Id,
                    MinRevenue = tier.MinRevenue,
                    MaxRevenue = tier.MaxRevenue,
                    CommissionRate = tier.CommissionRate,
                    SortOrder = tier.SortOrder
                });
        }

        return new BaseResult { Result = Result.Ok, Message = "Tạo cấu hình lương thành công" };
    }
}

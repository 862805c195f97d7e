/*
 * Stores the auto-penalty settings as versioned rows, each with a child set of count-range levels,
 * and writes a ConfigAuditLog entry for every change. UpdateConfig adds a new version and closes
 * the open one by setting its EffectiveTo. CreateOrUpdate, TogglePause and Delete change rows in
 * place instead. GetCurrentConfig and GetById read through MapToModel, and Search pages the rows
 * for a table view. Each write method catches any exception and returns it as an error BaseResult
 * rather than throwing.
 */
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Rewards;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Rewards;

/// <summary>
/// Service quản lý cấu hình phạt tự động
/// </summary>
public class AutoPenaltyConfigService : IAutoPenaltyConfigService
{
    /// <summary>
    /// Three repositories are used: the config versions, the levels that point back to a config
    /// through ConfigId, and a shared audit log that tags its rows with a ConfigType string.
    /// </summary>
    private readonly IRepository<AutoPenaltyConfig> _configRepo;
    private readonly IRepository<AutoPenaltyLevel> _levelRepo;
    private readonly IRepository<ConfigAuditLog> _auditRepo;

    /// <summary>
    /// The dependencies are only stored here; no query runs until a method is called.
    /// </summary>
    public AutoPenaltyConfigService(
        IRepository<AutoPenaltyConfig> configRepo,
        IRepository<AutoPenaltyLevel> levelRepo,
        IRepository<ConfigAuditLog> auditRepo)
    {
        _configRepo = configRepo;
        _levelRepo = levelRepo;
        _auditRepo = auditRepo;
    }

    /// <summary>
    /// Lấy cấu hình hiện tại (đang có hiệu lực)
    /// </summary>
    public async Task<AutoPenaltyConfigModel> GetCurrentConfig()
    {
        // The current version is the one with no EffectiveTo. If several are open at once, the
        // newest EffectiveFrom wins. Soft-deleted versions are skipped.
        var config = await _configRepo.Query()
            .Include(c => c.Levels)
            .Where(c => c.EffectiveTo == null && !c.IsDeleted)
            .OrderByDescending(c => c.EffectiveFrom)
            .FirstOrDefaultAsync();

        // A null result means no version is open, for example before the first UpdateConfig or
        // CreateOrUpdate call, or after every open version has been soft-deleted.
        if (config == null) return null;

        return MapToModel(config);
    }

    /// <summary>
    /// Cập nhật cấu hình (tạo mới version, ghi audit)
    /// </summary>
    public async Task<BaseResult> UpdateConfig(AutoPenaltyConfigModel model, CurrentUser currentUser)
    {
        // The result is returned as constructed unless a step throws; then it carries the
        // exception message.
        var result = new BaseResult();
        try
        {
            // Lấy cấu hình hiện tại
            var current = await _configRepo.Query()
                .Include(c => c.Levels)
                .Where(c => c.EffectiveTo == null)
                .OrderByDescending(c => c.EffectiveFrom)
                .FirstOrDefaultAsync();
            // The old state is serialized before EffectiveTo is changed below, so the audit row
            // shows the version as it was while still open.
            var oldValue = current != null ? JsonSerializer.Serialize(MapToModel(current)) : null;

            // Đóng version cũ
            if (current != null)
            {
                // Closing the old version before inserting the new one means that, once both
                // writes succeed, only the new row has EffectiveTo null, so GetCurrentConfig finds
                // it.
                current.EffectiveTo = DateTimeOffset.Now;
                current.UpdatedBy = currentUser.UserId;
                current.UpdatedByUserName = currentUser.UserName;
                current.UpdatedTime = DateTimeOffset.Now;
                await _configRepo.UpdateAsync(current);
            }

            // Tạo cấu hình mới
            var newConfig = new AutoPenaltyConfig
            {
                IsEnabled = model.IsEnabled,
                IsPaused = model.IsPaused,
                PauseReason = model.PauseReason,
                CutoffTimeNextDay = model.CutoffTimeNextDay,
                ResetPolicy = model.ResetPolicy,
                MaxAmnestyPerCycle = model.MaxAmnestyPerCycle,
                EffectiveFrom = DateTimeOffset.Now,
                EffectiveTo = null,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.Now,
            };

            // newConfig.Id is read for every level below, so the levels depend on this insert
            // having assigned the key first.
            await _configRepo.InsertAsync(newConfig);

            // Tạo các bậc thang
            if (model.Levels != null && model.Levels.Any())
            {
                // Levels are copied as given: FromCount and ToCount are not checked for order,
                // overlap or gaps. A model with no levels gives a version with no levels.
                foreach (var level in model.Levels)
                {
                    var levelEntity = new AutoPenaltyLevel
                    {
                        ConfigId = newConfig.Id,
                        FromCount = level.FromCount,
                        ToCount = level.ToCount,
                        ActionType = level.ActionType,
                        PenaltyAmount = level.PenaltyAmount,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        CreatedTime = DateTimeOffset.Now,
                    };
                    // Each level is a new row tied to the new version, and the closed version
                    // keeps its own levels. That lets GetById still show what an older version
                    // contained.
                    await _levelRepo.InsertAsync(levelEntity);
                }
            }

            // Ghi audit
            var audit = new ConfigAuditLog
            {
                ConfigType = "AutoPenaltyConfig",
                OldValue = oldValue,
                NewValue = JsonSerializer.Serialize(model),
                ChangedBy = currentUser.UserId,
                ChangedAt = DateTimeOffset.Now,
                Reason = model.ChangeReason,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.Now,
            };
            // NewValue serializes the incoming model, including its ChangeReason, while OldValue
            // comes from MapToModel, so the two JSON shapes can differ in the fields they carry.
            await _auditRepo.InsertAsync(audit);
        }
        catch (Exception ex)
        {
            // This method does nothing to undo steps that finished before the exception, such as
            // closing the old version.
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Bật/tắt chế độ tạm dừng
    /// </summary>
    public async Task<BaseResult> TogglePause(bool isPaused, string pauseReason, CurrentUser currentUser)
    {
        // Unlike UpdateConfig, pausing edits the open version in place and does not start a new
        // version.
        var result = new BaseResult();
        try
        {
            // This lookup finds the open version the same way as UpdateConfig, but it does not
            // load Levels because only the pause fields change.
            var config = await _configRepo.Query()
                .Where(c => c.EffectiveTo == null)
                .OrderByDescending(c => c.EffectiveFrom)
                .FirstOrDefaultAsync();

            // With no open version there is nothing to pause, so an error is returned and no audit
            // row is written.
            if (config == null)
            {
                result.Result = Result.Error;
                result.Message = "Chưa có cấu hình nào";
                return result;
            }

            config.IsPaused = isPaused;
            // Unpausing clears the stored reason, so a reason passed with isPaused false goes only
            // into the audit Reason field.
            config.PauseReason = isPaused ? pauseReason : null;
            config.UpdatedBy = currentUser.UserId;
            config.UpdatedByUserName = currentUser.UserName;
            config.UpdatedTime = DateTimeOffset.Now;

            await _configRepo.UpdateAsync(config);

            // Ghi audit
            var audit = new ConfigAuditLog
            {
                ConfigType = "PauseToggle",
                OldValue = (!isPaused).ToString(),
                NewValue = isPaused.ToString(),
                ChangedBy = currentUser.UserId,
                ChangedAt = DateTimeOffset.Now,
                Reason = pauseReason,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.Now,
            };
            await _auditRepo.InsertAsync(audit);
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Tìm kiếm danh sách cấu hình phạt tự động (SmartTable)
    /// </summary>
    public async Task<SmartTableResult<AutoPenaltyConfigItem>> Search(SmartTableParam param)
    {
        // Levels are included so the item mapping can read them. This query applies no IsDeleted
        // or EffectiveTo filter, so every version is listed.
        var query = _configRepo.Query()
            .Include(c => c.Levels)
            .AsQueryable();

        if (param.Search?.PredicateObject != null)
        {
            // The predicate object is read dynamically, so a Keyword of a type other than string
            // fails at the cast with a runtime binder exception.
            dynamic d = param.Search.PredicateObject;
            if (d.Keyword != null)
            {
                string keyword = ((string)d.Keyword).Trim();
                // A keyword made only of spaces is trimmed to empty and no filter is applied.
                // Otherwise rows match when either the pause reason or the creator name contains
                // it.
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    query = query.Where(c =>
                        (c.PauseReason != null && c.PauseReason.Contains(keyword)) ||
                        (c.CreatedByUserName != null && c.CreatedByUserName.Contains(keyword)));
                }
            }
        }

        // Any sort sent by the caller is overwritten, so results always come newest-created first.
        param.Sort = new Sort() { Predicate = "CreatedTime", Reverse = true };
        return await query.ToSmartTableResultAsync(param, x => x.ToItem());
    }

    /// <summary>
    /// Lấy cấu hình theo id
    /// </summary>
    public async Task<AutoPenaltyConfigModel> GetById(int id)
    {
        // Deleted versions are hidden here, but closed ones are still returned, so this also
        // serves to read history by id.
        var config = await _configRepo.Query()
            .Include(c => c.Levels)
            .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted);

        if (config == null) return null;

        return MapToModel(config);
    }

    /// <summary>
    /// Tạo mới hoặc cập nhật cấu hình theo id
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(AutoPenaltyConfigModel model, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            // An Id of 0 means create. Any other Id is treated as an existing row to edit.
            if (model.Id == 0)
            {
                // Tạo mới
                var newConfig = new AutoPenaltyConfig
                {
                    IsEnabled = model.IsEnabled,
                    IsPaused = model.IsPaused,
                    PauseReason = model.PauseReason,
                    CutoffTimeNextDay = model.CutoffTimeNextDay,
                    ResetPolicy = model.ResetPolicy,
                    MaxAmnestyPerCycle = model.MaxAmnestyPerCycle,
                    EffectiveFrom = DateTimeOffset.Now,
                    EffectiveTo = null,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    CreatedTime = DateTimeOffset.Now,
                };
                // Unlike UpdateConfig, no open version is closed here. The new row joins any
                // others with EffectiveTo null, and GetCurrentConfig then picks it because its
                // EffectiveFrom is the newest.
                await _configRepo.InsertAsync(newConfig);

                if (model.Levels != null && model.Levels.Any())
                {
                    // As in UpdateConfig, each level gets the key just assigned to newConfig.
                    foreach (var level in model.Levels)
                    {
                        var levelEntity = new AutoPenaltyLevel
                        {
                            ConfigId = newConfig.Id,
                            FromCount = level.FromCount,
                            ToCount = level.ToCount,
                            ActionType = level.ActionType,
                            PenaltyAmount = level.PenaltyAmount,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            CreatedTime = DateTimeOffset.Now,
                        };
                        await _levelRepo.InsertAsync(levelEntity);
                    }
                }

                // OldValue is null because nothing existed before. The default reason is used only
                // when ChangeReason is null, not when it is empty.
                var audit = new ConfigAuditLog
                {
                    ConfigType = "AutoPenaltyConfig",
                    OldValue = null,
                    NewValue = JsonSerializer.Serialize(model),
                    ChangedBy = currentUser.UserId,
                    ChangedAt = DateTimeOffset.Now,
                    Reason = model.ChangeReason ?? "Tạo mới cấu hình",
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    CreatedTime = DateTimeOffset.Now,
                };
                await _auditRepo.InsertAsync(audit);
            }
            else
            {
                // Cập nhật theo id
                var config = await _configRepo.Query()
                    .Include(c => c.Levels)
                    .FirstOrDefaultAsync(c => c.Id == model.Id && !c.IsDeleted);

                // A missing or soft-deleted id is reported as not found and nothing is written.
                if (config == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy cấu hình";
                    return result;
                }

                // This snapshot is taken before the fields are overwritten below, so the audit row
                // holds the earlier values.
                var oldValue = JsonSerializer.Serialize(MapToModel(config));

                // The edit happens in place: EffectiveFrom and EffectiveTo are left as they were,
                // so the row keeps its place in the version order.
                config.IsEnabled = model.IsEnabled;
                config.IsPaused = model.IsPaused;
                config.PauseReason = model.PauseReason;
                config.CutoffTimeNextDay = model.CutoffTimeNextDay;
                config.ResetPolicy = model.ResetPolicy;
                config.MaxAmnestyPerCycle = model.MaxAmnestyPerCycle;
                config.UpdatedBy = currentUser.UserId;
                config.UpdatedByUserName = currentUser.UserName;
                config.UpdatedTime = DateTimeOffset.Now;

                await _configRepo.UpdateAsync(config);

                // Xóa các bậc thang cũ
                if (config.Levels != null)
                {
                    // ToList takes a copy, so the loop does not enumerate the navigation
                    // collection while deletes may be changing it. All old levels are removed,
                    // even ones that match new levels.
                    foreach (var oldLevel in config.Levels.ToList())
                    {
                        await _levelRepo.DeleteAsync(oldLevel);
                    }
                }

                // Tạo các bậc thang mới
                if (model.Levels != null && model.Levels.Any())
                {
                    // The new levels replace the old set entirely, and level Ids in the model are
                    // ignored. A model with null or empty Levels leaves the config with none.
                    foreach (var level in model.Levels)
                    {
                        var levelEntity = new AutoPenaltyLevel
                        {
                            ConfigId = config.Id,
                            FromCount = level.FromCount,
                            ToCount = level.ToCount,
                            ActionType = level.ActionType,
                            PenaltyAmount = level.PenaltyAmount,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            CreatedTime = DateTimeOffset.Now,
                        };
                        await _levelRepo.InsertAsync(levelEntity);
                    }
                }

                // The fallback reason applies only when ChangeReason is null, as in the create
                // branch.
                var audit = new ConfigAuditLog
                {
                    ConfigType = "AutoPenaltyConfig",
                    OldValue = oldValue,
                    NewValue = JsonSerializer.Serialize(model),
                    ChangedBy = currentUser.UserId,
                    ChangedAt = DateTimeOffset.Now,
                    Reason = model.ChangeReason ?? "Cập nhật cấu hình",
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    CreatedTime = DateTimeOffset.Now,
                };
                await _auditRepo.InsertAsync(audit);
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Xóa cấu hình theo id (soft delete)
    /// </summary>
    public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            // An id that is already deleted is reported as not found, so deleting twice gives an
            // error on the second call.
            var config = await _configRepo.Query()
                .FirstOrDefaultAsync(c => c.Id == id && !c.IsDeleted);

            if (config == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy cấu hình";
                return result;
            }

            // This is a soft delete. The levels are left untouched, and EffectiveTo is not set;
            // GetCurrentConfig skips deleted versions.
            config.IsDeleted = true;
            config.UpdatedBy = currentUser.UserId;
            config.UpdatedByUserName = currentUser.UserName;
            config.UpdatedTime = DateTimeOffset.Now;

            await _configRepo.UpdateAsync(config);

            // Only the id is recorded as the old value, not the deleted settings.
            var audit = new ConfigAuditLog
            {
                ConfigType = "AutoPenaltyConfig",
                OldValue = JsonSerializer.Serialize(new { Id = id }),
                NewValue = null,
                ChangedBy = currentUser.UserId,
                ChangedAt = DateTimeOffset.Now,
                Reason = "Xóa cấu hình",
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                CreatedTime = DateTimeOffset.Now,
            };
            await _auditRepo.InsertAsync(audit);
        }
        catch (Exception ex)
        {
            // As in the other write methods, steps that finished before the exception are not
            // undone here.
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// This maps an entity to the model shared by GetCurrentConfig, GetById and the audit
    /// snapshots. ChangeReason is not set here. Levels that were not loaded come back as an empty
    /// list rather than null, so callers can enumerate them without a null check.
    /// </summary>
    private static AutoPenaltyConfigModel MapToModel(AutoPenaltyConfig config)
    {
        return new AutoPenaltyConfigModel
        {
            Id = config.Id,
            IsEnabled = config.IsEnabled,
            IsPaused = config.IsPaused,
            PauseReason = config.PauseReason,
            CutoffTimeNextDay = config.CutoffTimeNextDay,
            ResetPolicy = config.ResetPolicy,
            MaxAmnestyPerCycle = config.MaxAmnestyPerCycle,
            Levels = config.Levels?.Select(l => new AutoPenaltyLevelModel
            {
                Id = l.Id,
                FromCount = l.FromCount,
                ToCount = l.ToCount,
                ActionType = l.ActionType,
                PenaltyAmount = l.PenaltyAmount,
            }).ToList() ?? new List<AutoPenaltyLevelModel>(),
        };
    }
}

/*
 * Manages key/value configuration rows stored through a repository and keeps two caches in step
 * with them: per-key "AppConfig:{Key}" entries in the BackEnd cache service, and the framework's
 * own config cache. Search filters and pages rows for a SmartTable. CreateOrUpdate upserts a row
 * by Key. Delete removes one row and evicts both caches. ReloadCache rebuilds both caches from the
 * database. In every write path the database changes first and the caches are updated afterwards.
 * CreateOrUpdate and Delete refuse keys that FranchisePortalAiConfigKeys marks as assistant-owned.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.Caching;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.BaseEntities;

using Lada.Framework.Data.Repositories;

using Soldevel.BackEnd.Infrastructures.DTO.Items.AppConfig;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.AppConfig;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Helpers;

using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services
{
    public class AppConfigManagementService : IAppConfigManagementService
    {
        /// <summary>
        /// The database rows are the source that both caches are rebuilt from.
        /// </summary>
        private readonly IRepository<AppConfig> _appConfigRepository;
        private readonly ICacheService _cacheService;
        /// <summary>
        /// After creates and updates, this service's cache is reloaded in full; after a delete,
        /// only the one key is invalidated.
        /// </summary>
        private readonly IAppConfigService _frameworkAppConfigService;

        /// <summary>Thông báo dùng chung khi key thuộc Cổng nhượng quyền (không CRUD qua màn này).</summary>
        public const string AssistantOwnedKeyMessage =
            "Cấu hình trợ lý Cổng nhượng quyền chỉ sửa được ở màn \"Cấu hình trợ lý\" (Cổng nhượng quyền → Cấu hình trợ lý).";

        public AppConfigManagementService(
            IRepository<AppConfig> appConfigRepository,
            ICacheService cacheService,
            IAppConfigService frameworkAppConfigService)
        {
            _appConfigRepository = appConfigRepository;
            _cacheService = cacheService;
            _frameworkAppConfigService = frameworkAppConfigService;
        }

        /// <summary>
        /// Reload framework AppConfig cache sau khi BackEnd thay đổi DB.
        /// </summary>
        private Task ReloadFrameworkCacheAsync() =>
            _frameworkAppConfigService.LoadConfigsToCacheAsync();

        /// <summary>
        /// Tìm kiếm phân trang với SmartTable
        /// </summary>
        public async Task<SmartTableResult<AppConfigItem>> Search(SmartTableParam param)
        {
            // The query starts unfiltered, and each optional filter below narrows it with another
            // Where.
            var query = _appConfigRepository.Query();

            // Apply custom filters from PredicateObject
            if (param.Search.PredicateObject != null)
            {
                // Keyword, CreatedStart and CreatedEnd are looked up at runtime on whatever object
                // the client sent, so nothing checks their names or types at compile time.
                var searchParam = param.Search.PredicateObject as dynamic;

                // Filter by keyword (Key or Value)
                if (searchParam.Keyword != null)
                {
                    // Both the keyword and the columns are lowered, which makes the match
                    // case-insensitive. For example, " Smtp " becomes "smtp" and matches a Key of
                    // "SMTP_HOST".
                    string keyword = ((string)searchParam.Keyword).Trim().ToLower();
                    query = query.Where(x =>
                        x.Key.ToLower().Contains(keyword) ||
                        x.Value.ToLower().Contains(keyword) ||
                        x.Description.ToLower().Contains(keyword));
                }

                // Filter by CreatedStart
                if (searchParam.CreatedStart != null && searchParam.CreatedEnd != null)
                {
                    // The date filter applies only when both bounds are given; a single bound on
                    // its own is ignored.
                    DateTimeOffset startParam = searchParam.CreatedStart;
                    DateTimeOffset endParam = searchParam.CreatedEnd;
                    var startOfDay = DateTimeHelper.StartOfDay(startParam);
                    var endOfDay = DateTimeHelper.EndOfDay(endParam);
                    // Both bounds pass through DateTimeHelper and are then compared inclusively
                    // against CreatedTime.
                    query = query.Where(x => x.CreatedTime >= startOfDay && x.CreatedTime <= endOfDay);
                }
            }

            // Each matching entity is mapped to an AppConfigItem through ToItem.
            var result = await query.ToSmartTableResultAsync(param, entity => entity.ToItem());
            return result;
        }

        /// <summary>
        /// Tạo hoặc cập nhật cấu hình
        /// </summary>
        public async Task<AppConfigResult> CreateOrUpdate(CreateAppConfigModel model)
        {
            var result = new AppConfigResult();

            // Validate
            if (string.IsNullOrEmpty(model.Key))
            {
                result.Result = Result.ValidationError;
                result.Message = "Key không được để trống";
                return result;
            }

            // An empty Value is rejected, so this path can never store an empty configuration
            // value.
            if (string.IsNullOrEmpty(model.Value))
            {
                result.Result = Result.ValidationError;
                result.Message = "Value không được để trống";
                return result;
            }

            // The check runs before any database access, so assistant-owned keys never reach the
            // repository through this method.
            if (FranchisePortalAiConfigKeys.IsAssistantOwned(model.Key))
            {
                result.Result = Result.ValidationError;
                result.Message = AssistantOwnedKeyMessage;
                return result;
            }

            try
            {
                // Check if config already exists
                var existingConfig = await _appConfigRepository.Query()
                    .FirstOrDefaultAsync(x => x.Key == model.Key);

                if (existingConfig != null)
                {
                    // Update existing config
                    existingConfig.Value = model.Value;
                    // A null Description is stored as an empty string.
                    existingConfig.Description = model.Description ?? "";
                    // The instance returned by UpdateCommonInt is the one that gets saved and
                    // cached.
                    existingConfig = existingConfig.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                    await _appConfigRepository.UpdateAsync(existingConfig);

                    // Cache to BackEnd memory
                    string cacheKey = $"AppConfig:{existingConfig.Key}";
                    // The key format must match the one Delete removes and the "AppConfig:" prefix
                    // ReloadCache clears. For example, Key "MaxUpload" is cached as
                    // "AppConfig:MaxUpload". If the framework reload that follows throws, the row
                    // is already saved and this entry already set, but the result still reports
                    // GeneralError.
                    _cacheService.Set(cacheKey, existingConfig.Value, CacheKeys.TTL.AppConfig);

                    // Reload framework cache
                    await ReloadFrameworkCacheAsync();

                    result.Id = existingConfig.Id;
                    result.Key = existingConfig.Key;
                    result.Value = existingConfig.Value;
                    result.Description = existingConfig.Description;
                }
                else
                {
                    // Create new config
                    var newConfig = model.ToEntity();
                    // The Id copied into the result is read after InsertAsync, so it holds
                    // whatever value the insert left on the entity.
                    newConfig = newConfig.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                    await _appConfigRepository.InsertAsync(newConfig);

                    // Cache to BackEnd memory
                    string cacheKey = $"AppConfig:{newConfig.Key}";
                    _cacheService.Set(cacheKey, newConfig.Value, CacheKeys.TTL.AppConfig);

                    // Reload framework cache
                    await ReloadFrameworkCacheAsync();

                    result.Id = newConfig.Id;
                    result.Key = newConfig.Key;
                    result.Value = newConfig.Value;
                    result.Description = newConfig.Description;
                }

                // Success is set only after the write and both cache steps have finished. Creates
                // and updates return the same message.
                result.Result = Result.Successfully;
                result.Message = "Cập nhật cấu hình thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.GeneralError;
                // The full exception text, including its stack trace, is returned to the caller in
                // Message.
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Lấy cấu hình theo ID
        /// </summary>
        public async Task<CreateAppConfigModel> GetById(int id)
        {
            // This read has no assistant-owned check, so any row can be fetched by id. A missing
            // row yields null.
            var config = await _appConfigRepository.GetByIdAsync(id);

            if (config == null)
                return null;

            return config.ToModel();
        }

        /// <summary>
        /// Xóa cấu hình
        /// </summary>
        public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();

            // Ids of zero or below are rejected without querying the database.
            if (id <= 0)
            {
                result.Result = Result.ValidationError;
                result.Message = "Id không hợp lệ";
                return result;
            }

            var configForDelete = await _appConfigRepository.GetByIdAsync(id);
            if (configForDelete == null)
            {
                result.Result = Result.ValidationError;
                result.Message = "Không tìm thấy cấu hình yêu cầu";
                return result;
            }

            // The ownership check uses the stored Key, not client input, so the row must be loaded
            // first.
            if (FranchisePortalAiConfigKeys.IsAssistantOwned(configForDelete.Key))
            {
                result.Result = Result.ValidationError;
                result.Message = AssistantOwnedKeyMessage;
                return result;
            }

            try
            {
                // A row count of zero or less is reported as a general error, and both caches are
                // left untouched.
                int updateRows = await _appConfigRepository.DeleteAsync(configForDelete);
                if (updateRows <= 0)
                {
                    result.Result = Result.GeneralError;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }

                // Xóa cache
                _cacheService.Remove($"AppConfig:{configForDelete.Key}");

                // Invalidate framework AppConfig cache theo đúng Key để xóa sớm
                _frameworkAppConfigService.InvalidateConfig(configForDelete.Key);

                // Both caches have been evicted for this key only; the rest of the cached entries
                // stay as they were.
                result.Result = Result.Successfully;
                result.Message = "Xóa cấu hình thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.GeneralError;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Reload toàn bộ cache từ database
        /// </summary>
        public async Task<BaseResult> ReloadCache()
        {
            var result = new BaseResult();

            try
            {
                // Lấy tất cả cấu hình từ database
                var configs = await _appConfigRepository.Query().ToListAsync();

                // Xóa cache cũ
                _cacheService.RemoveByPrefix("AppConfig:");

                // Reload vào cache
                foreach (var config in configs)
                {
                    // The list is loaded before the prefix is cleared, so a failing query leaves
                    // the old entries in place. Between the clear and these Set calls, reads of
                    // any key miss the BackEnd cache.
                    string cacheKey = $"AppConfig:{config.Key}";
                    _cacheService.Set(cacheKey, config.Value, CacheKeys.TTL.AppConfig);
                }

                // Reload framework AppConfig cache
                await ReloadFrameworkCacheAsync();

                result.Result = Result.Successfully;
                // The count reports how many rows were loaded and re-cached.
                result.Message = $"Đã reload {configs.Count} cấu hình vào cache thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.GeneralError;
                result.Message = ex.ToString();
            }

            return result;
        }


    }
}

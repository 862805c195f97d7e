/*
 * Synchronises the advertising accounts of one platform connection into the local repository, and
 * serves search and lookup queries over those accounts. SyncFromPlatformAsync loads the connection
 * and picks a platform adapter for it. It then fetches accounts, writes sync-log rows for each
 * failure and for the overall outcome, and upserts the fetched accounts by ExternalId. Reads skip
 * soft-deleted rows, while the sync's own lookup of existing rows includes them, so a re-fetched
 * account is restored instead of duplicated. ToggleActiveAsync flips the per-account sync switch,
 * and a later sync never overwrites that switch for an existing row.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using AdsPlatform = Lada.Framework.Data.Enums.AdsPlatform;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public class AdsAccountService : IAdsAccountService
{
    private readonly IRepository<AdsAccount> _repository;
    private readonly IAdsConnectionService _connectionService;
    private readonly IAdsPlatformAdapterFactory _adapterFactory;
    private readonly IAdsSyncLogService _syncLogService;
    private readonly ILogger<AdsAccountService> _logger;

    public AdsAccountService(
        IRepository<AdsAccount> repository,
        IAdsConnectionService connectionService,
        IAdsPlatformAdapterFactory adapterFactory,
        IAdsSyncLogService syncLogService,
        ILogger<AdsAccountService> logger)
    {
        _repository = repository;
        _connectionService = connectionService;
        _adapterFactory = adapterFactory;
        _syncLogService = syncLogService;
        _logger = logger;
    }

    /// <summary>
    /// Builds a query over non-deleted accounts with their connection loaded, then narrows it by
    /// whichever predicate properties are present, then sorts and pages it.
    /// </summary>
    public async Task<SmartTableResult<AdsAccountItem>> SearchAsync(SmartTableParam param)
    {
        var query = _repository.Query()
            .Include(x => x.AdsConnection)
            .Where(x => !x.IsDeleted);

        // The predicate is read dynamically, so each filter applies only when its property is
        // non-null, and the casts succeed only if the runtime value has a matching type.
        if (param.Search?.PredicateObject != null)
        {
            dynamic predicate = param.Search.PredicateObject;
            if (predicate.Keyword != null)
            {
                // A keyword that is blank after trimming adds no filter.
                string keyword = ((string)predicate.Keyword).Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Name is lowered before matching, so the name match ignores case, while
                    // ExternalId is matched against the lowered keyword as stored.
                    query = query.Where(x => x.Name.ToLower().Contains(keyword) || x.ExternalId.Contains(keyword));
                }
            }
            if (predicate.AdsConnectionId != null)
            {
                int connectionId = (int)predicate.AdsConnectionId;
                query = query.Where(x => x.AdsConnectionId == connectionId);
            }
            if (predicate.Platform != null)
            {
                int platform = (int)predicate.Platform;
                // Platform is compared as its integer value, so the predicate must carry the
                // enum's number.
                query = query.Where(x => (int)x.Platform == platform);
            }
            if (predicate.IsActive != null)
            {
                bool isActive = (bool)predicate.IsActive;
                query = query.Where(x => x.IsActive == isActive);
            }
            if (predicate.IsManager != null)
            {
                bool isManager = (bool)predicate.IsManager;
                query = query.Where(x => x.IsManager == isManager);
            }
        }

        // Without a sort column, results come highest Id first; the default is written back into
        // param.
        if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
        {
            param.Sort = new Sort { Predicate = "Id", Reverse = true };
        }

        // Paging, sorting and the ToItem projection are done by this extension.
        var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

        return result;
    }

    /// <summary>
    /// Returns null both when the id does not exist and when the row is soft-deleted.
    /// </summary>
    public async Task<AdsAccountItem?> GetByIdAsync(int id)
    {
        var item = await _repository.Query()
            .Include(x => x.AdsConnection)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        return item?.ToItem();
    }

    /// <summary>
    /// Same lookup as GetByIdAsync but returns the domain entity itself, for callers that need
    /// fields the item lacks.
    /// </summary>
    public Task<AdsAccount?> GetEntityAsync(int id)
    {
        return _repository.Query()
            .Include(x => x.AdsConnection)
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
    }

    /// <summary>
    /// Only accounts that are active as well as not deleted are listed, ordered by name.
    /// </summary>
    public async Task<List<AdsAccountItem>> GetByConnectionAsync(int connectionId)
    {
        var items = await _repository.Query()
            .Include(x => x.AdsConnection)
            .Where(x => x.AdsConnectionId == connectionId && !x.IsDeleted && x.IsActive)
            .OrderBy(x => x.Name)
            .ToListAsync();

        return items.Select(x => x.ToItem()).ToList();
    }

    public async Task<AdsAccountSyncResult> SyncFromPlatformAsync(int connectionId, int userId, string userName)
    {
        var connection = await _connectionService.GetEntityAsync(connectionId);
        if (connection == null)
        {
            return new AdsAccountSyncResult { Result = Result.Error, Message = "Không tìm thấy kết nối." };
        }

        // An unsupported platform returns an error before any sync-log row is written.
        var adapter = _adapterFactory.TryGetAdapter(connection.Platform);
        if (adapter == null)
        {
            return new AdsAccountSyncResult { Result = Result.Error, Message = $"Nền tảng quảng cáo {connection.Platform} chưa được hỗ trợ." };
        }

        // Only the platform fetch is timed; logging and the repository upsert are excluded from
        // DurationMs.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        AdsAccountFetchResult fetched;
        try
        {
            fetched = await adapter.FetchAccountsAsync(connection);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Đồng bộ tài khoản quảng cáo thất bại cho kết nối {ConnectionId}", connectionId);

            // The platform error code comes from the exception's Data bag; a missing, non-string
            // or whitespace value is logged as null.
            var errorCode = ex.Data["PlatformErrorCode"] as string;
            await _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = connection.Id,
                Platform = connection.Platform,
                Direction = AdsSyncDirection.Pull,
                Action = "SyncAccounts",
                Endpoint = "ListAccessibleCustomers",
                IsSuccess = false,
                ErrorMessage = ex.Message,
                PlatformErrorCode = string.IsNullOrWhiteSpace(errorCode) ? null : errorCode,
                ResponseJson = ex.ToString(),
                DurationMs = stopwatch.ElapsedMilliseconds,
                CreatedBy = userId,
                CreatedByUserName = userName
            });
            // A failed fetch stops the sync, so no local account is created or changed.
            return new AdsAccountSyncResult { Result = Result.Error, Message = ex.Message };
        }
        stopwatch.Stop();

        var dtos = fetched.Accounts;
        // Each per-account read error gets its own failed log row, without a duration; a missing
        // endpoint is logged as GetCustomer.
        foreach (var error in fetched.Errors)
        {
            await _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = connection.Id,
                Platform = connection.Platform,
                Direction = AdsSyncDirection.Pull,
                Action = "SyncAccounts",
                Endpoint = string.IsNullOrEmpty(error.Endpoint) ? "GetCustomer" : error.Endpoint,
                IsSuccess = false,
                ErrorMessage = error.Message,
                PlatformErrorCode = error.PlatformErrorCode,
                RequestJson = error.DiagnosticJson,
                CreatedBy = userId,
                CreatedByUserName = userName
            });
        }

        // When every readable account failed, the sync ends as an error without touching the
        // repository. With zero accounts and zero errors, it instead continues and succeeds with
        // nothing to upsert.
        if (dtos.Count == 0 && fetched.Errors.Count > 0)
        {
            var firstError = fetched.Errors[0];
            // Example: with three errors, the summary is the first error's message followed by a
            // note that 2 more accounts also failed.
            var summary = fetched.Errors.Count == 1
                ? firstError.Message
                : $"{firstError.Message} (và {fetched.Errors.Count - 1} tài khoản khác cũng lỗi)";

            _logger.LogWarning(
                "Đồng bộ tài khoản quảng cáo của kết nối {ConnectionId}: {AccessibleCount} tài khoản truy cập được nhưng không đọc được tài khoản nào",
                connectionId, fetched.AccessibleCount);

            await _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = connection.Id,
                Platform = connection.Platform,
                Direction = AdsSyncDirection.Pull,
                Action = "SyncAccounts",
                IsSuccess = false,
                ErrorMessage =
                    $"Google cho biết truy cập được {fetched.AccessibleCount} tài khoản " +
                    $"nhưng không đọc được tài khoản nào. {summary}",
                PlatformErrorCode = firstError.PlatformErrorCode,
                DurationMs = stopwatch.ElapsedMilliseconds,
                RecordCount = 0,
                CreatedBy = userId,
                CreatedByUserName = userName
            });

            return new AdsAccountSyncResult
            {
                Result = Result.Error,
                Message = $"Không đồng bộ được tài khoản nào (nền tảng báo truy cập được {fetched.AccessibleCount}). {summary}"
            };
        }

        // Existing rows are loaded without the IsDeleted filter, so a soft-deleted account that is
        // fetched again is matched rather than inserted twice.
        var existing = await _repository.Query()
            .Where(x => x.AdsConnectionId == connection.Id)
            .ToListAsync();

        var created = 0;
        var updated = 0;
        // One timestamp is shared by every row written in this sync, so all of them carry the same
        // LastSyncedAt.
        var now = DateTimeOffset.Now;

        foreach (var dto in dtos)
        {
            // Matching is by ExternalId within this connection only; local accounts the platform
            // no longer returns are left as they are.
            var entity = existing.FirstOrDefault(x => x.ExternalId == dto.ExternalId);
            if (entity == null)
            {
                entity = new AdsAccount
                {
                    AdsConnectionId = connection.Id,
                    Platform = connection.Platform,
                    ExternalId = dto.ExternalId,
                    // Tài khoản Manager (MCC) không bật đồng bộ sẵn.
                    IsActive = !dto.IsManager,
                    CreatedTime = now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };
                ApplyDto(entity, dto, now, userId, userName);
                await _repository.InsertAsync(entity);
                created++;
            }
            else
            {
                // Restores a soft-deleted match. IsActive is not set on updates, so a value chosen
                // through ToggleActiveAsync survives every later sync.
                entity.IsDeleted = false;
                ApplyDto(entity, dto, now, userId, userName);
                await _repository.UpdateAsync(entity);
                updated++;
            }
        }

        // The overall outcome is logged as successful even when some accounts failed. In that
        // case, the error text records how many were read and how many failed.
        await _syncLogService.WriteAsync(new AdsSyncLogEntry
        {
            AdsConnectionId = connection.Id,
            Platform = connection.Platform,
            Direction = AdsSyncDirection.Pull,
            Action = "SyncAccounts",
            IsSuccess = true,
            ErrorMessage = fetched.Errors.Count > 0
                ? $"Đọc được {dtos.Count} tài khoản, {fetched.Errors.Count} tài khoản lỗi " +
                  "(xem các dòng log cùng thời điểm)."
                : null,
            DurationMs = stopwatch.ElapsedMilliseconds,
            RecordCount = dtos.Count,
            CreatedBy = userId,
            CreatedByUserName = userName
        });

        // Example: 5 fetched, of which 2 are new and 3 already existed, gives a message of 5
        // synced, 2 new, 3 updated. Failures or an empty result then append one further note.
        var message = $"Đã đồng bộ {dtos.Count} tài khoản ({created} mới, {updated} cập nhật).";
        if (fetched.Errors.Count > 0)
        {
            message += $" {fetched.Errors.Count} tài khoản không đọc được — xem Lịch sử đồng bộ.";
        }
        else if (dtos.Count == 0)
        {
            message += " Tài khoản Google đã cấp quyền chưa truy cập được tài khoản quảng cáo nào.";
        }

        return new AdsAccountSyncResult
        {
            Result = Result.Success,
            Message = message,
            CreatedCount = created,
            UpdatedCount = updated,
            TotalCount = dtos.Count
        };
    }

    /// <summary>
    /// Copies platform fields onto the entity and stamps the update audit fields. Creation fields
    /// and IsActive are set only by the caller.
    /// </summary>
    private static void ApplyDto(AdsAccount entity, AdsAccountDto dto, DateTimeOffset now, int userId, string userName)
    {
        // A blank platform name falls back to the ExternalId, so Name is never left empty.
        entity.Name = string.IsNullOrWhiteSpace(dto.Name) ? dto.ExternalId : dto.Name;
        entity.CurrencyCode = dto.CurrencyCode;
        entity.TimeZone = dto.TimeZone;
        entity.IsManager = dto.IsManager;
        entity.IsTestAccount = dto.IsTestAccount;
        entity.Status = dto.Status;
        entity.PlatformPayloadJson = dto.PlatformPayloadJson;
        entity.LastSyncedAt = now;
        entity.UpdatedTime = now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
    }

    /// <summary>
    /// Flips IsActive on a non-deleted account, which controls whether GetByConnectionAsync lists
    /// it. A missing or soft-deleted id returns an error without any write.
    /// </summary>
    public async Task<BaseResult> ToggleActiveAsync(int id, int userId, string userName)
    {
        var entity = await _repository.Query()
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (entity == null)
        {
            return new BaseResult { Result = Result.Error, Message = "Không tìm thấy tài khoản quảng cáo." };
        }

        // The reply message reflects the new state after the flip.
        entity.IsActive = !entity.IsActive;
        entity.UpdatedTime = DateTimeOffset.Now;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
        await _repository.UpdateAsync(entity);

        return new BaseResult
        {
            Result = Result.Success,
            Message = entity.IsActive ? "Đã bật đồng bộ tài khoản." : "Đã tắt đồng bộ tài khoản."
        };
    }
}

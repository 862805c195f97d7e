/*
 * Manages stored connections to advertising platforms. It searches, reads, creates, updates and
 * soft-deletes them through a repository, and runs OAuth authorization and connection tests
 * through a platform adapter chosen by each connection's Platform. OAuth needs two calls in order:
 * GetAuthorizationUrlAsync checks that ClientId, ClientSecret and RedirectUri are set and issues
 * an HMAC-signed state carrying the connection id. HandleOAuthCallbackAsync then verifies that
 * state, exchanges the code through the adapter and stores the tokens. Both the callback and
 * TestConnectionAsync write a sync log entry and move the connection to Connected or Error.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Quản lý kết nối đến các API quảng cáo: CRUD, kiểm tra kết nối và luồng OAuth.
    /// </summary>
    public class AdsConnectionService : IAdsConnectionService
    {
        /// <summary>
        /// Sign reads its HMAC secret from this key. When the key is empty, Sign falls back to the
        /// DefaultConnection connection string and then to a fixed literal.
        /// </summary>
        private const string StateSecretConfigKey = "Ads:OAuthStateSecret";

        private readonly IRepository<AdsConnection> _repository;
        /// <summary>
        /// Resolves adapters by AdsPlatform. Methods here that use TryGetAdapter turn a null result
        /// into a failed result rather than an exception.
        /// </summary>
        private readonly IAdsPlatformAdapterFactory _adapterFactory;
        private readonly IAdsSyncLogService _syncLogService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<AdsConnectionService> _logger;

        public AdsConnectionService(
            IRepository<AdsConnection> repository,
            IAdsPlatformAdapterFactory adapterFactory,
            IAdsSyncLogService syncLogService,
            IConfiguration configuration,
            ILogger<AdsConnectionService> logger)
        {
            _repository = repository;
            _adapterFactory = adapterFactory;
            _syncLogService = syncLogService;
            _configuration = configuration;
            _logger = logger;
        }

        #region CRUD

        /// <summary>
        /// Starts from non-deleted connections with their Accounts loaded, narrows the query by
        /// whichever optional filters are present, and passes it to ToSmartTableResultAsync
        /// together with the table parameters.
        /// </summary>
        public async Task<SmartTableResult<AdsConnectionItem>> SearchAsync(SmartTableParam param)
        {
            var query = _repository.Query().Include(x => x.Accounts).Where(x => !x.IsDeleted);

            if (param.Search?.PredicateObject != null)
            {
                // The predicate object is read dynamically, so each filter value is cast at
                // runtime, and a null member skips its filter.
                dynamic filter = param.Search.PredicateObject;

                if (filter.Keyword != null)
                {
                    // The keyword is trimmed and lower-cased, then matched against the lower-cased
                    // Name, so " Shop " matches "My SHOP". LoginCustomerId is matched as stored,
                    // which is digits only, so "123-456" will not match "123456".
                    string keyword = ((string)filter.Keyword).Trim().ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(x =>
                            x.Name.ToLower().Contains(keyword) ||
                            (x.LoginCustomerId != null && x.LoginCustomerId.Contains(keyword)));
                    }
                }

                if (filter.Platform != null)
                {
                    int platform = (int)filter.Platform;
                    // Platform and Status are compared as integers, so the filter must carry the
                    // numeric enum value.
                    query = query.Where(x => (int)x.Platform == platform);
                }

                if (filter.Status != null)
                {
                    int status = (int)filter.Status;
                    query = query.Where(x => (int)x.Status == status);
                }

                if (filter.IsActive != null)
                {
                    bool isActive = (bool)filter.IsActive;
                    query = query.Where(x => x.IsActive == isActive);
                }
            }

            // With no sort given, results come highest Id first. This writes the default back into
            // the caller's param object.
            if (param.Sort == null || string.IsNullOrEmpty(param.Sort.Predicate))
            {
                param.Sort = new Sort { Predicate = nameof(AdsConnection.Id), Reverse = true };
            }

            return await query.ToSmartTableResultAsync(param, x => x.ToItem());
        }

        /// <summary>
        /// Returns null both when the id does not exist and when the connection is soft-deleted.
        /// </summary>
        public async Task<AdsConnectionItem> GetByIdAsync(int id)
        {
            var entity = await _repository.Query()
                .Include(x => x.Accounts)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            return entity?.ToItem();
        }

        /// <summary>
        /// Loads without Accounts. The OAuth and test methods use this lookup, so a deleted
        /// connection behaves as not found there.
        /// </summary>
        public Task<AdsConnection> GetEntityAsync(int connectionId)
        {
            return _repository.Query().FirstOrDefaultAsync(x => x.Id == connectionId && !x.IsDeleted);
        }

        /// <summary>
        /// Checks run in order: the name must not be blank, the platform must have an adapter, and
        /// an existing record must be found. Each check returns a failed result before anything is
        /// saved.
        /// </summary>
        public async Task<BaseResultWithKey<int>> CreateOrUpdateAsync(AdsConnectionModel model, int userId, string userName)
        {
            if (string.IsNullOrWhiteSpace(model.Name))
            {
                return Failed<int>("Tên kết nối không được để trống.");
            }

            var adapter = _adapterFactory.TryGetAdapter(model.Platform);
            if (adapter == null)
            {
                return Failed<int>($"Nền tảng quảng cáo {model.Platform} chưa được hỗ trợ.");
            }

            // Any Id of zero or below, such as 0 or -1, creates a new record.
            var isNew = model.Id <= 0;
            AdsConnection entity;
            if (isNew)
            {
                // A new connection starts as Draft. Platform is assigned only here, so an update
                // keeps the stored platform.
                entity = new AdsConnection
                {
                    Platform = model.Platform,
                    Status = AdsConnectionStatus.Draft,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = userId,
                    CreatedByUserName = userName
                };
            }
            else
            {
                entity = await _repository.Query().FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
                if (entity == null)
                {
                    return Failed<int>("Không tìm thấy kết nối cần cập nhật.");
                }
            }

            entity.Name = model.Name.Trim();
            entity.Description = model.Description;
            entity.ClientId = model.ClientId?.Trim();
            // Keeps only digits, so "123-456-7890" is stored as "1234567890". A blank value, or
            // one with no digits, becomes null.
            entity.LoginCustomerId = NormalizeDigits(model.LoginCustomerId);
            entity.RedirectUri = model.RedirectUri?.Trim();
            // A blank ApiVersion falls back to the version reported by the adapter's capabilities.
            entity.ApiVersion = string.IsNullOrWhiteSpace(model.ApiVersion)
                ? adapter.GetCapabilities().ApiVersion
                : model.ApiVersion.Trim();
            entity.IsActive = model.IsActive;

            // Chỉ ghi đè bí mật khi người dùng thực sự nhập giá trị mới (không phải placeholder masked).
            if (ShouldApplySecret(model.ClientSecret))
            {
                entity.ClientSecret = model.ClientSecret!.Trim();
            }

            if (ShouldApplySecret(model.DeveloperToken))
            {
                entity.DeveloperToken = model.DeveloperToken!.Trim();
            }

            // A null or empty ExtraCredentials dictionary leaves the stored payload unchanged.
            if (model.ExtraCredentials is { Count: > 0 })
            {
                entity.CredentialPayloadJson = MergeExtraCredentials(entity.CredentialPayloadJson, model.ExtraCredentials);
            }

            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;

            if (isNew)
            {
                // The returned Id is read from the entity after InsertAsync or UpdateAsync.
                await _repository.InsertAsync(entity);
            }
            else
            {
                await _repository.UpdateAsync(entity);
            }

            return new BaseResultWithKey<int>
            {
                Result = Result.Ok,
                Message = isNew ? "Đã tạo kết nối." : "Đã cập nhật kết nối.",
                Id = entity.Id
            };
        }

        /// <summary>
        /// Soft-deletes by setting IsDeleted and also deactivates the record. Every lookup here
        /// filters on !IsDeleted, so deleting the same id twice gives the not-found failure.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int id, int userId, string userName)
        {
            var entity = await _repository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            if (entity == null)
            {
                return Failed("Không tìm thấy kết nối cần xoá.");
            }

            entity.IsDeleted = true;
            entity.IsActive = false;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;
            await _repository.UpdateAsync(entity);

            return new BaseResult { Result = Result.Ok, Message = "Đã xoá kết nối." };
        }

        #endregion

        #region Capabilities & OAuth

        public AdsPlatformCapabilities GetCapabilities(AdsPlatform platform)
        {
            // Uses GetAdapter rather than TryGetAdapter, so this method has no null check of its
            // own.
            return _adapterFactory.GetAdapter(platform).GetCapabilities();
        }

        public List<AdsPlatformCapabilities> GetAllCapabilities()
        {
            return _adapterFactory.GetAllCapabilities();
        }

        public async Task<AdsAuthUrlResult> GetAuthorizationUrlAsync(int connectionId)
        {
            var entity = await GetEntityAsync(connectionId);
            if (entity == null)
            {
                return new AdsAuthUrlResult { Success = false, Message = "Không tìm thấy kết nối." };
            }

            var adapter = _adapterFactory.TryGetAdapter(entity.Platform);
            if (adapter == null)
            {
                return new AdsAuthUrlResult { Success = false, Message = $"Nền tảng quảng cáo {entity.Platform} chưa được hỗ trợ." };
            }

            // All three fields are checked before failing, so the caller receives every missing
            // name at once, for example ["ClientSecret", "RedirectUri"].
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(entity.ClientId)) missing.Add("ClientId");
            if (string.IsNullOrWhiteSpace(entity.ClientSecret)) missing.Add("ClientSecret");
            if (string.IsNullOrWhiteSpace(entity.RedirectUri)) missing.Add("RedirectUri");
            if (missing.Count > 0)
            {
                return new AdsAuthUrlResult
                {
                    Success = false,
                    Message = "Cần nhập đủ Client ID, Client Secret và Redirect URI trước khi cấp quyền.",
                    MissingFields = missing
                };
            }

            // Any exception from building the state or from the adapter's URL builder is logged,
            // and its message is returned as a failed result.
            try
            {
                // The state ties the authorization URL to this connection id. The callback
                // recovers the id only from this signed value.
                var state = BuildState(entity.Id);
                var url = adapter.BuildAuthorizationUrl(entity, new AdsAuthRequest
                {
                    ConnectionId = entity.Id,
                    State = state,
                    RedirectUri = entity.RedirectUri
                });

                return new AdsAuthUrlResult { Success = true, Url = url, Message = "Đã tạo liên kết cấp quyền." };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Không tạo được URL cấp quyền cho kết nối {ConnectionId}", connectionId);
                return new AdsAuthUrlResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Rejects a blank code, then an invalid state, an unknown connection or an unsupported
        /// platform, before calling the adapter. Only after the code exchange does it log and
        /// update the entity.
        /// </summary>
        public async Task<BaseResult> HandleOAuthCallbackAsync(string code, string state, string redirectUri = null)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return Failed("Nền tảng không trả về mã xác thực (code).");
            }

            // The connection id comes only from a state whose signature verifies. An altered id or
            // signature is rejected before any database lookup.
            if (!TryParseState(state, out int connectionId))
            {
                return Failed("Tham số state không hợp lệ. Hãy bấm \"Cấp quyền\" lại từ trang cấu hình kết nối.");
            }

            var entity = await GetEntityAsync(connectionId);
            if (entity == null)
            {
                return Failed("Không tìm thấy kết nối tương ứng với lần cấp quyền này.");
            }

            var adapter = _adapterFactory.TryGetAdapter(entity.Platform);
            if (adapter == null)
            {
                return Failed($"Nền tảng quảng cáo {entity.Platform} chưa được hỗ trợ.");
            }

            // The timing covers only the adapter's code exchange and is stored as the log's
            // DurationMs.
            var stopwatch = Stopwatch.StartNew();
            var authResult = await adapter.ExchangeCodeAsync(entity, code, redirectUri ?? entity.RedirectUri);
            stopwatch.Stop();

            // The log entry is written for both success and failure, before the entity is updated.
            await _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = entity.Id,
                Platform = entity.Platform,
                Direction = AdsSyncDirection.Pull,
                Action = "OAuthCallback",
                IsSuccess = authResult.Success,
                ErrorMessage = authResult.ErrorMessage,
                PlatformErrorCode = authResult.PlatformErrorCode,
                DurationMs = stopwatch.ElapsedMilliseconds
            });

            if (!authResult.Success)
            {
                // On failure the stored tokens are left untouched, and only the status and error
                // message change. No user is known here, so UpdatedBy is not set.
                entity.Status = AdsConnectionStatus.Error;
                entity.LastErrorMessage = authResult.ErrorMessage;
                entity.UpdatedTime = DateTimeOffset.Now;
                await _repository.UpdateAsync(entity);
                return Failed(authResult.ErrorMessage ?? "Cấp quyền thất bại.");
            }

            entity.AccessToken = authResult.AccessToken;
            // The refresh token is replaced only when the platform returns a new one, so an
            // earlier refresh token is kept otherwise.
            if (!string.IsNullOrEmpty(authResult.RefreshToken))
            {
                entity.RefreshToken = authResult.RefreshToken;
            }

            entity.AccessTokenExpiresAt = authResult.ExpiresAt;
            entity.Status = AdsConnectionStatus.Connected;
            entity.LastErrorMessage = null;
            entity.UpdatedTime = DateTimeOffset.Now;
            await _repository.UpdateAsync(entity);

            return new BaseResult { Result = Result.Ok, Message = "Cấp quyền thành công." };
        }

        #endregion

        #region Test connection

        /// <summary>
        /// Runs the adapter's probe, logs it, records the outcome on the connection and returns the
        /// probe unchanged to the caller.
        /// </summary>
        public async Task<AdsProbeResult> TestConnectionAsync(int connectionId, int userId, string userName)
        {
            var entity = await GetEntityAsync(connectionId);
            if (entity == null)
            {
                return new AdsProbeResult { Success = false, Message = "Không tìm thấy kết nối." };
            }

            var adapter = _adapterFactory.TryGetAdapter(entity.Platform);
            if (adapter == null)
            {
                return new AdsProbeResult { Success = false, Message = $"Nền tảng quảng cáo {entity.Platform} chưa được hỗ trợ." };
            }

            var probe = await adapter.TestConnectionAsync(entity);

            // The error message is logged only on failure. RecordCount is the number of accessible
            // accounts, or 0 when the probe reports none.
            await _syncLogService.WriteAsync(new AdsSyncLogEntry
            {
                AdsConnectionId = entity.Id,
                Platform = entity.Platform,
                Direction = AdsSyncDirection.Pull,
                Action = "TestConnection",
                IsSuccess = probe.Success,
                ErrorMessage = probe.Success ? null : probe.Message,
                PlatformErrorCode = probe.PlatformErrorCode,
                DurationMs = probe.DurationMs,
                RecordCount = probe.AccessibleAccountCount ?? 0,
                CreatedBy = userId,
                CreatedByUserName = userName
            });

            // A passing probe sets Connected from any earlier status, including Draft. A failing
            // one sets Error and keeps the probe message.
            entity.Status = probe.Success ? AdsConnectionStatus.Connected : AdsConnectionStatus.Error;
            entity.LastErrorMessage = probe.Success ? null : probe.Message;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = userId;
            entity.UpdatedByUserName = userName;
            await _repository.UpdateAsync(entity);

            return probe;
        }

        #endregion

        #region OAuth state helpers

        /// <summary>
        /// Produces "id.nonce.signature": for id 42 this is "42", a 32-digit hex GUID, and 64
        /// uppercase hex characters of HMAC-SHA256. The random nonce makes each state different
        /// even for the same connection.
        /// </summary>
        private string BuildState(int connectionId)
        {
            var nonce = Guid.NewGuid().ToString("N");
            var payload = $"{connectionId}.{nonce}";
            return $"{payload}.{Sign(payload)}";
        }

        private bool TryParseState(string state, out int connectionId)
        {
            connectionId = 0;
            if (string.IsNullOrWhiteSpace(state))
            {
                return false;
            }

            // Splitting on '.' is safe because the id, the hex nonce and the hex signature contain
            // no dots. Exactly three parts are required.
            var parts = state.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            var payload = parts[0] + "." + parts[1];
            var expected = Sign(payload);
            // The signature is recomputed over "id.nonce" and compared in constant time.
            // FixedTimeEquals returns false when the lengths differ. The comparison is
            // case-sensitive, and ToHexString produces uppercase, so a lower-cased signature
            // fails.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(parts[2])))
            {
                return false;
            }

            // The id is parsed only after the signature matches, and it must be a positive
            // integer.
            return int.TryParse(parts[0], out connectionId) && connectionId > 0;
        }

        /// <summary>
        /// Returns the uppercase hex HMAC-SHA256 of the payload. Changing the configured secret, or
        /// the fallback it resolves to, makes every previously issued state fail verification.
        /// </summary>
        private string Sign(string payload)
        {
            var secret = _configuration[StateSecretConfigKey];
            if (string.IsNullOrEmpty(secret))
            {
                secret = _configuration.GetConnectionString("DefaultConnection") ?? "lada-ads-oauth-state";
            }

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
            return Convert.ToHexString(hash);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A blank value, or one containing "***" such as "abc***xyz", is treated as the masked
        /// placeholder, so the stored secret is kept.
        /// </summary>
        private static bool ShouldApplySecret(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && !value.Contains("***");
        }

        private static string NormalizeDigits(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Strips every non-digit. For example, " 98-76 " becomes "9876", and "abc" becomes
            // null.
            var digits = new string(value.Where(char.IsDigit).ToArray());
            return string.IsNullOrEmpty(digits) ? null : digits;
        }

        /// <summary>
        /// Overlays incoming keys onto the stored JSON dictionary. Keys not sent are kept, and
        /// blank or masked incoming values never clear a stored value. For example, stored
        /// {"a":"1","b":"2"} with incoming {"b":"***","c":"3"} gives {"a":"1","b":"2","c":"3"}.
        /// </summary>
        private static string MergeExtraCredentials(string existingJson, Dictionary<string, string> incoming)
        {
            var merged = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(existingJson))
            {
                try
                {
                    var existing = JsonConvert.DeserializeObject<Dictionary<string, string>>(existingJson);
                    if (existing != null)
                    {
                        // A stored JSON null deserializes to null, so the merge starts from an
                        // empty dictionary.
                        merged = existing;
                    }
                }
                catch
                {
                    // payload cũ không phải JSON dictionary -> ghi đè toàn bộ
                }
            }

            foreach (var kv in incoming)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value) && !kv.Value.Contains("***"))
                {
                    merged[kv.Key] = kv.Value;
                }
            }

            return JsonConvert.SerializeObject(merged);
        }

        /// <summary>
        /// Builds an error result carrying the message, so callers get a result instead of an
        /// exception.
        /// </summary>
        private static BaseResult Failed(string message)
        {
            return new BaseResult { Result = Result.Error, Message = message };
        }

        /// <summary>
        /// Keyed variant of Failed. Id is left at its default value.
        /// </summary>
        private static BaseResultWithKey<TKey> Failed<TKey>(string message)
        {
            return new BaseResultWithKey<TKey> { Result = Result.Error, Message = message };
        }

        #endregion
    }
}

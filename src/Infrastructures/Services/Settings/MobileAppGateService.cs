/*
 * Reads and writes the eight key-value settings that control the screen blocking the customer app
 * on phones, each stored as one AppConfig row. GetAsync loads every known key in a single query
 * and turns the raw strings into a MobileAppGateModel, with missing keys read as empty text or
 * false. SaveAsync validates the model, then hands each key to GhiKhoaAsync, which inserts or
 * updates the row and overwrites that key's cache entry. MoTaKhoa serves both as the list of keys
 * to load and as the source of default descriptions.
 */
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Settings;

/// <summary>
/// Thuết lập chặn truy cập app khách hàng từ điện thoại (lưu dưới dạng AppConfig Key-Value).
/// </summary>
public class MobileAppGateService : IMobileAppGateService
{
    /// <summary>
    /// These strings are the stored AppConfig keys, so renaming one leaves existing rows under the
    /// old key unread.
    /// </summary>
    public const string KeyEnabled      = "MobileApp.Gate.Enabled";
    public const string KeyIosUrl       = "MobileApp.IosUrl";
    public const string KeyAndroidUrl   = "MobileApp.AndroidUrl";
    public const string KeyQrImageUrl   = "MobileApp.QrImageUrl";
    public const string KeyQrTargetUrl  = "MobileApp.QrTargetUrl";
    public const string KeyTitle        = "MobileApp.Gate.Title";
    public const string KeyMessage      = "MobileApp.Gate.Message";
    public const string KeyAllowContinue = "MobileApp.Gate.AllowContinue";

    /// <summary>Mô tả tối thiểu cho từng khoá (dùng khi tạo mới nếu chưa có mô tả).</summary>
    private static readonly Dictionary<string, string> MoTaKhoa = new()
    {
        { KeyEnabled,       "Bật chặn truy cập app khách hàng từ điện thoại (true/false)" },
        { KeyIosUrl,        "Link tải app khách hàng trên App Store" },
        { KeyAndroidUrl,    "Link tải app khách hàng trên CH Play" },
        { KeyQrImageUrl,    "Ảnh QR tải app do quản trị tải lên (bỏ trống thì app tự sinh QR)" },
        { KeyQrTargetUrl,   "Link mà mã QR tự sinh trỏ tới (trang tải app chung)" },
        { KeyTitle,         "Tiêu đề màn hình chặn truy cập bằng điện thoại" },
        { KeyMessage,       "Nội dung màn hình chặn truy cập bằng điện thoại" },
        { KeyAllowContinue, "Cho phép khách bỏ qua màn hình chặn để tiếp tục trên trình duyệt (true/false)" }
    };

    private readonly IRepository<AppConfig> _appConfigRepository;
    private readonly ICacheService _cacheService;

    public MobileAppGateService(
        IRepository<AppConfig> appConfigRepository,
        ICacheService cacheService)
    {
        _appConfigRepository = appConfigRepository;
        _cacheService = cacheService;
    }

    public async Task<MobileAppGateModel> GetAsync()
    {
        // The key list comes from MoTaKhoa, so a constant with no entry there is never loaded.
        var keys = MoTaKhoa.Keys.ToList();

        // A single query fetches every key. ToDictionaryAsync throws if two rows share a key, and
        // null values become empty strings.
        var configs = await _appConfigRepository.Query()
            .Where(c => keys.Contains(c.Key))
            .ToDictionaryAsync(c => c.Key, c => c.Value ?? string.Empty);

        // On an empty table every text field is empty and both flags are false, so the gate starts
        // disabled.
        return new MobileAppGateModel
        {
            Enabled      = LayBool(configs, KeyEnabled, false),
            IosUrl       = LayChuoi(configs, KeyIosUrl),
            AndroidUrl   = LayChuoi(configs, KeyAndroidUrl),
            QrImageUrl   = LayChuoi(configs, KeyQrImageUrl),
            QrTargetUrl  = LayChuoi(configs, KeyQrTargetUrl),
            Title        = LayChuoi(configs, KeyTitle),
            Message      = LayChuoi(configs, KeyMessage),
            AllowContinue = LayBool(configs, KeyAllowContinue, false)
        };
    }

    public async Task<BaseResult> SaveAsync(MobileAppGateModel model, int userId, string userName)
    {
        // A null model is rejected before any key is written.
        if (model is null)
        {
            return new BaseResult
            {
                Result  = Result.BadRequest,
                Message = "Dữ liệu cấu hình không hợp lệ"
            };
        }

        // Bật chặn thì phải có ít nhất 1 link tải để không chặn mù người dùng
        if (model.Enabled && string.IsNullOrWhiteSpace(model.IosUrl) && string.IsNullOrWhiteSpace(model.AndroidUrl))
        {
            // Whitespace-only links count as missing. For example, Enabled=true with IosUrl "  "
            // and AndroidUrl null is rejected, while the same model with an AndroidUrl set passes.
            return new BaseResult
            {
                Result  = Result.BadRequest,
                Message = "Cần nhập ít nhất một link tải app (App Store hoặc CH Play) trước khi bật chặn"
            };
        }

        // Lưu tuần tự từng khoá.
        foreach (var (key, value) in new[]
        {
            (KeyEnabled,        model.Enabled ? "true" : "false"),
            (KeyIosUrl,         (model.IosUrl ?? string.Empty).Trim()),
            (KeyAndroidUrl,     (model.AndroidUrl ?? string.Empty).Trim()),
            (KeyQrImageUrl,     (model.QrImageUrl ?? string.Empty).Trim()),
            (KeyQrTargetUrl,    (model.QrTargetUrl ?? string.Empty).Trim()),
            (KeyTitle,          (model.Title ?? string.Empty).Trim()),
            (KeyMessage,        (model.Message ?? string.Empty).Trim()),
            (KeyAllowContinue,  model.AllowContinue ? "true" : "false")
        })
        {
            // Keys are written one after another, each with its own lookup and insert or update.
            // Flags are stored as "true"/"false", and text is trimmed with null stored as empty.
            await GhiKhoaAsync(key, value, userId, userName);
        }

        // Success is reported only after every key's write has completed. Nothing here catches
        // exceptions, so a failing write propagates instead.
        return new BaseResult
        {
            Result  = Result.Success,
            Message = "Lưu cấu hình thành công"
        };
    }

    private async Task GhiKhoaAsync(string key, string value, int userId, string userName)
    {
        // Matches on the exact key string.
        var entity = await _appConfigRepository.Query()
            .FirstOrDefaultAsync(c => c.Key == key);

        if (entity is null)
        {
            // A new row takes its description from MoTaKhoa, or an empty string for an unknown
            // key.
            entity = new AppConfig
            {
                Key = key,
                Value = value,
                Description = MoTaKhoa.TryGetValue(key, out var moTa) ? moTa : string.Empty
            };
            // The returned instance replaces entity, so that instance is the one inserted.
            entity = entity.UpdateCommonInt(userId, userName);
            await _appConfigRepository.InsertAsync(entity);
        }
        else
        {
            entity.Value = value;
            // An existing description is replaced only when it is blank.
            if (string.IsNullOrWhiteSpace(entity.Description) &&
                MoTaKhoa.TryGetValue(key, out var moTa))
            {
                entity.Description = moTa;
            }

            entity = entity.UpdateCommonInt(userId, userName);
            await _appConfigRepository.UpdateAsync(entity);
        }

        // Ghi đè cache của khoá bằng giá trị mới để nhận cấu hình mới ngay
        var cacheKey = $"AppConfig:{key}";
        // The cache receives the same trimmed string that was stored, under "AppConfig:" plus the
        // key.
        _cacheService.Set(cacheKey, value, CacheKeys.TTL.AppConfig);
    }

    private static string LayChuoi(IReadOnlyDictionary<string, string> configs, string key)
    {
        // Returns empty for both absent keys and null values, so callers never receive null.
        return configs.TryGetValue(key, out var value) ? (value ?? string.Empty) : string.Empty;
    }

    private static bool LayBool(IReadOnlyDictionary<string, string> configs, string key, bool macDinh)
    {
        var raw = LayChuoi(configs, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return macDinh;
        }

        // bool.TryParse accepts "true"/"false" in any letter case with surrounding spaces.
        // Otherwise only "1" after trimming is true. For example, "1" gives true, while "yes" and
        // "0" give false.
        return bool.TryParse(raw, out var value) ? value : raw.Trim() == "1";
    }
}

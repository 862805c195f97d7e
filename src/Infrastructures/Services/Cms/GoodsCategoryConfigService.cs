/*
 * Manages the goods configuration of each category: a config belongs to one goods category,
 * carries a pricing mode and an active flag, and owns attributes, which own options (label, price,
 * weight or a numeric range). Reads load a config with its live attributes and options and shape
 * the result through BuildItem. CreateOrUpdate runs every validation and permission check before
 * it writes anything. It then saves the config row and passes the attributes to SyncAttributes,
 * which in turn calls SyncOptions. Deleting a config or an option is refused while live Price rows
 * still reference the category or the option. Removed children are soft-deleted by setting
 * IsDeleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

public partial class GoodsCategoryConfigService : IGoodsCategoryConfigService
{
    /// <summary>
    /// An attribute code must be one or more lowercase ASCII letters, digits or hyphens. For
    /// example, "kich-thuoc-2" passes, while "Size" and "a_b" fail. Because uppercase is rejected
    /// here, the case-sensitive duplicate check in ValidateAttributes cannot be bypassed by
    /// changing letter case.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CodePattern =
        new(@"^[a-z0-9-]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // Các vai trò được đổi trục bảng giá. Phân quyền tra theo chuỗi (không phân
    // biệt hoa thường), nên tên vai trò phải khớp đúng với dữ liệu phân quyền.
    private static readonly string[] PriceAxisRoles =
    {
        "Founder",
        "GoodsCategoryConfig.PriceAxis"
    };

    /// <summary>
    /// Config, attribute and option rows are written through separate repositories, so a save is a
    /// sequence of independent writes rather than one call. The Price repository is only read, to
    /// find references that block a delete.
    /// </summary>
    private readonly IRepository<GoodsCategoryConfig> _configRepository;
    private readonly IRepository<GoodsCategoryAttribute> _attributeRepository;
    private readonly IRepository<GoodsAttributeOption> _optionRepository;
    private readonly IRepository<Price> _priceRepository;
    private readonly IUserRoleResolver _userRoleResolver;
    private readonly ILogger<GoodsCategoryConfigService> _logger;

    public GoodsCategoryConfigService(
        IRepository<GoodsCategoryConfig> configRepository,
        IRepository<GoodsCategoryAttribute> attributeRepository,
        IRepository<GoodsAttributeOption> optionRepository,
        IRepository<Price> priceRepository,
        IUserRoleResolver userRoleResolver,
        ILogger<GoodsCategoryConfigService> logger)
    {
        _configRepository = configRepository;
        _attributeRepository = attributeRepository;
        _optionRepository = optionRepository;
        _priceRepository = priceRepository;
        _userRoleResolver = userRoleResolver;
        _logger = logger;
    }

    /// <summary>
    /// Only configs that are not deleted are listed. Each filter key in the predicate object is
    /// optional and is applied only when it is present, so a null param or an empty search returns
    /// every live config.
    /// </summary>
    public async Task<SmartTableResult<GoodsCategoryConfigItem>> Search(SmartTableParam param)
    {
        var query = _configRepository.Query()
            .Include(x => x.Category)
            .Include(x => x.Attributes)
            .Where(x => !x.IsDeleted);

        if (param?.Search?.PredicateObject != null)
        {
            // The predicate object is read dynamically, so a filter value of the wrong type fails
            // at runtime when it is cast below.
            dynamic search = param.Search.PredicateObject;

            if (search.globalSearch != null)
            {
                // The keyword is trimmed and lowercased, and the category name is lowercased in
                // the query, so matching ignores case. A config with no category never matches a
                // keyword.
                string keyword = ((string)search.globalSearch).Trim().ToLower();
                if (!string.IsNullOrWhiteSpace(keyword))
                    query = query.Where(x => x.Category != null && x.Category.Name.ToLower().Contains(keyword));
            }

            if (search.pricingMode != null)
            {
                // The filter arrives as an integer and is cast to the enum, so the client must
                // send the numeric value of the pricing mode.
                var pricingMode = (GoodsPricingMode)(int)search.pricingMode;
                query = query.Where(x => x.PricingMode == pricingMode);
            }

            if (search.isActive != null)
            {
                bool isActive = (bool)search.isActive;
                query = query.Where(x => x.IsActive == isActive);
            }
        }

        // Rows are mapped with ToItem directly rather than BuildItem, so search rows are not given
        // the ordered attribute and option lists that BuildItem builds.
        var ketQua = await query.ToSmartTableResultAsync(param, x => x.ToItem());
        return ketQua;
    }

    /// <summary>
    /// The filtered includes load only live attributes and their live options. A missing id or a
    /// deleted config yields null through BuildItem.
    /// </summary>
    public async Task<GoodsCategoryConfigItem> GetById(int id)
    {
        var entity = await _configRepository.Query()
            .Include(x => x.Category)
            .Include(x => x.Attributes.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.Options.Where(o => !o.IsDeleted))
            .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

        return BuildItem(entity);
    }

    public async Task<GoodsCategoryConfigItem> GetByCategoryId(int categoryId)
    {
        var entity = await _configRepository.Query()
            .Include(x => x.Category)
            .Include(x => x.Attributes.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.Options.Where(o => !o.IsDeleted))
            .FirstOrDefaultAsync(x => x.CategoryId == categoryId && !x.IsDeleted);

        return BuildItem(entity);
    }

    /// <summary>
    /// Returns every active, live config ordered by category id, each shaped the same way as
    /// GetById.
    /// </summary>
    public async Task<List<GoodsCategoryConfigItem>> GetAllActive()
    {
        var configs = await _configRepository.Query()
            .Include(x => x.Category)
            .Include(x => x.Attributes.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.Options.Where(o => !o.IsDeleted))
            .Where(x => x.IsActive && !x.IsDeleted)
            .OrderBy(x => x.CategoryId)
            .ToListAsync();

        // BuildItem returns null only for a null entity, so this filter is a guard; the query
        // itself never returns null rows.
        return configs.Select(BuildItem).Where(x => x != null).ToList();
    }

    /// <summary>
    /// Checks run in a fixed order: input shape, the one-config-per-category rule, attribute rules,
    /// price-axis rules, the axis permission, and finally option references. All of them run before
    /// any write, so a rejected request leaves the database unchanged.
    /// </summary>
    public async Task<BaseResult> CreateOrUpdate(GoodsCategoryConfigModel model)
    {
        var result = new BaseResult { Result = Result.Success };

        if (model == null)
        {
            return new BaseResult { Result = Result.Fail, Message = "Dữ liệu không hợp lệ" };
        }

        if (model.CategoryId <= 0)
        {
            return new BaseResult { Result = Result.Fail, Message = "Vui lòng chọn danh mục hàng hóa" };
        }

        // Khối lượng âm của lựa chọn được đưa về 0 thay vì từ chối.
        foreach (var option in (model.Attributes ?? new List<GoodsCategoryAttributeModel>())
                 .SelectMany(attribute => attribute.Options ?? new List<GoodsAttributeOptionModel>())
                 .Where(option => option.Weight < 0))
        {
            // The submitted model is changed in place. That means the clamped value, such as -2
            // becoming 0, is what ToEntity and SyncOptions later store.
            option.Weight = 0;
        }

        // Một danh mục chỉ nên có một cấu hình.
        bool daTonTai = await _configRepository.Query()
            .AnyAsync(x => x.CategoryId == model.CategoryId && !x.IsDeleted && x.Id != model.Id);
        // The config's own Id is excluded so that saving a config under its current category is
        // not treated as a duplicate. For a new config the Id is 0, which matches no stored row,
        // so every live config on the category counts.
        if (daTonTai)
        {
            return new BaseResult { Result = Result.Fail, Message = "Danh mục này đã có cấu hình, vui lòng sửa cấu hình hiện có" };
        }

        // Mỗi thuộc tính phải hợp lệ theo kiểu của nó; mã thuộc tính duy nhất
        // trong cả cấu hình.
        var kiemTraTrungMaThuocTinh = ValidateAttributes(model.Attributes);
        // A non-null result carries the first rule the attributes broke; null means all attributes
        // passed.
        if (kiemTraTrungMaThuocTinh != null)
        {
            return kiemTraTrungMaThuocTinh;
        }

        // Kiểm tra các trục bảng giá của cấu hình.
        var msgTrucBangGia = PriceAxisRule.Validate(
            (model.Attributes ?? new List<GoodsCategoryAttributeModel>())
            .Select(a => new PriceAxisCandidate(a.Name, a.AttributeType, a.IsPriceAxis)));
        if (msgTrucBangGia != null)
        {
            return Failed(msgTrucBangGia);
        }

        // Đổi trục chỉ giao cho vai trò GoodsCategoryConfig.PriceAxis (hoặc Founder).
        var kiemTraQuyenDoiTruc = await KiemTraDoiTruc(model);
        // Passes the permission result back unchanged, including its message, when an axis change
        // is not allowed.
        if (kiemTraQuyenDoiTruc.Result != Result.Success)
        {
            return kiemTraQuyenDoiTruc;
        }

        // Chặn xoá lựa chọn đang được bảng giá tham chiếu.
        var msgXoaLuaChon = await KiemTraXoaLuaChonConOGia(model);
        // Only edits of an existing config can remove options, so for a new config this always
        // returns null.
        if (msgXoaLuaChon != null)
        {
            return Failed(msgXoaLuaChon);
        }

        try
        {
            GoodsCategoryConfig entity;

            // A positive Id means an edit. The row is reloaded and checked for soft deletion
            // before anything is copied onto it.
            if (model.Id > 0)
            {
                // Sửa cấu hình
                entity = await _configRepository.GetByIdAsync(model.Id);
                if (entity == null || entity.IsDeleted)
                {
                    return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy cấu hình danh mục hàng hóa" };
                }

                // The category can be changed here. The duplicate check above has already made
                // sure the new category has no other live config.
                entity.CategoryId = model.CategoryId;
                entity.PricingMode = model.PricingMode;
                entity.IsActive = model.IsActive;
                entity.Note = model.Note;
                entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);

                int kq = await _configRepository.UpdateAsync(entity);
                // Attributes are synced only when the repository reports that at least one row was
                // written.
                if (kq > 0)
                {
                    await SyncAttributes(entity.Id, model.Attributes, model.UpdatedBy, model.UpdatedByUserName);
                }
            }
            else
            {
                // Thêm mới
                entity = model.ToEntity();
                // Id is reset so that the insert always creates a new row even if ToEntity copied
                // a value. The generated Id is then read back from entity for SyncAttributes.
                entity.Id = 0;
                entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                int kq = await _configRepository.InsertAsync(entity);

                if (kq > 0)
                {
                    await SyncAttributes(entity.Id, model.Attributes, model.UpdatedBy, model.UpdatedByUserName);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the writes becomes an Error result with the exception message.
            // Attribute or option writes that completed before the exception are not undone here.
            result.Result = Result.Error;
            result.Message = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Deletion is blocked while the category still has prices. Otherwise the live options are
    /// soft-deleted first, then the attributes, then the config itself.
    /// </summary>
    public async Task<BaseResult> Delete(int id)
    {
        if (id <= 0)
        {
            return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy cấu hình danh mục hàng hóa" };
        }

        var entity = await _configRepository.GetByIdAsync(id);
        if (entity == null || entity.IsDeleted)
        {
            return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy cấu hình danh mục hàng hóa" };
        }

        // Không xoá cấu hình khi danh mục của nó vẫn còn bảng giá.
        var soODangCo = await _priceRepository.Query()
            .CountAsync(x => !x.IsDeleted && x.GoodsCategoryId == entity.CategoryId);
        // The count covers live Price rows of the config's category, not rows tied to the config.
        // If count is 3, for example, the message built from the category name and 3 is returned
        // and nothing is deleted.
        if (soODangCo > 0)
        {
            // The category name is loaded only on this failure path. It may be null when the
            // config has no category, and it is passed to PriceReferenceRule unchanged.
            string tenDanhMuc = await _configRepository.Query()
                .Where(x => x.Id == id)
                .Select(x => x.Category != null ? x.Category.Name : null)
                .FirstOrDefaultAsync();
            return Failed(PriceReferenceRule.ValidateConfigDeletion(tenDanhMuc, soODangCo));
        }

        try
        {
            var attributes = await _attributeRepository.Query()
                .Where(x => x.ConfigId == id && !x.IsDeleted)
                .ToListAsync();

            if (attributes.Count > 0)
            {
                var attributeIds = attributes.Select(a => a.Id).ToList();

                var options = await _optionRepository.Query()
                    .Where(x => attributeIds.Contains(x.AttributeId) && !x.IsDeleted)
                    .ToListAsync();

                // Option rows are stamped with the config's stored UpdatedBy values, because
                // Delete receives no acting user.
                foreach (var option in options)
                {
                    option.IsDeleted = true;
                    option.UpdateCommonInt(entity.UpdatedBy, entity.UpdatedByUserName);
                }

                if (options.Count > 0)
                {
                    await _optionRepository.UpdateAsync(options);
                }

                foreach (var attribute in attributes)
                {
                    attribute.IsDeleted = true;
                    attribute.UpdateCommonInt(entity.UpdatedBy, entity.UpdatedByUserName);
                }

                await _attributeRepository.UpdateAsync(attributes);
            }

            // Child rows are marked first so that no live attribute or option is left under a
            // config that has been deleted.
            await _configRepository.DeleteAsync(entity);

            return new BaseResult { Result = Result.Success };
        }
        catch (Exception ex)
        {
            return new BaseResult { Result = Result.Error, Message = ex.Message };
        }
    }

    /// <summary>
    /// Returns 0 for a missing category, no selections, or a category with no active config or no
    /// live attributes. Otherwise the live attributes and options are passed to
    /// GoodsAttributeFeeHelper.Calculate.
    /// </summary>
    public async Task<decimal> CalculateAttributeFee(int categoryId, List<SelectedGoodsAttributeModel> selected)
    {
        if (categoryId <= 0 || selected == null || selected.Count == 0)
        {
            return 0m;
        }

        // Unlike GetByCategoryId, this query also requires IsActive, so an inactive config
        // contributes no fee.
        var config = await _configRepository.Query()
            .Include(x => x.Attributes.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.Options.Where(o => !o.IsDeleted))
            .FirstOrDefaultAsync(x => x.CategoryId == categoryId && !x.IsDeleted && x.IsActive);

        if (config?.Attributes == null || config.Attributes.Count == 0)
        {
            return 0m;
        }

        return GoodsAttributeFeeHelper.Calculate(config.Attributes, selected);
    }

    #region Private Methods

    /// <summary>
    /// Turns a loaded config into its item. Deleted attributes and options are filtered out again
    /// in memory, and both levels are sorted by DisplayOrder.
    /// </summary>
    private static GoodsCategoryConfigItem BuildItem(GoodsCategoryConfig entity)
    {
        if (entity == null) return null;

        var item = entity.ToItem();
        item.Attributes = (entity.Attributes ?? new List<GoodsCategoryAttribute>())
            .Where(a => !a.IsDeleted)
            .OrderBy(a => a.DisplayOrder)
            .Select(a =>
            {
                var attributeItem = a.ToItem();
                attributeItem.Options = (a.Options ?? new List<GoodsAttributeOption>())
                    .Where(o => !o.IsDeleted)
                    .OrderBy(o => o.DisplayOrder)
                    .Select(o => o.ToItem())
                    .ToList();
                return attributeItem;
            })
            .ToList();
        // AttributeCount counts only the live attributes kept above, not every attribute loaded on
        // the entity.
        item.AttributeCount = item.Attributes.Count;

        return item;
    }

    /// <summary>
    /// Quyền đổi trục bảng giá phải kiểm tra ở đây, tại cơ sở dữ liệu (xem
    /// IUserRoleResolver) — không phải tin vai trò người dùng tự khai.
    /// </summary>
    private async Task<BaseResult> KiemTraDoiTruc(GoodsCategoryConfigModel model)
    {
        // This list holds the axis flags as submitted in the model. The list below holds the flags
        // currently stored for the config.
        var cacTrucBanCu = (model.Attributes ?? new List<GoodsCategoryAttributeModel>())
            .Select(a => new PriceAxisState(a.Id, a.Name, a.IsPriceAxis)).ToList();

        var cacTrucBanMoi = new List<PriceAxisState>();
        if (model.Id > 0)
        {
            // For a new config, nothing is stored yet, so the stored list stays empty.
            cacTrucBanMoi = await _attributeRepository.Query()
                .Where(x => x.ConfigId == model.Id && !x.IsDeleted)
                .Select(x => new PriceAxisState(x.Id, x.Name, x.IsPriceAxis))
                .ToListAsync();
        }

        // DiffAxisChanges receives the stored state first and the submitted state second. When it
        // reports no change, no role lookup happens.
        var doiTruc = DiffAxisChanges(cacTrucBanMoi, cacTrucBanCu);
        if (doiTruc.Count == 0)
        {
            return new BaseResult { Result = Result.Success };
        }

        var cacVaiTro = await _userRoleResolver.GetRolesAsync(model.UpdatedBy);
        // A user passes if any of their roles matches one of PriceAxisRoles, ignoring case.
        bool coQuyen = cacVaiTro.Any(r => PriceAxisRoles.Contains(r, StringComparer.OrdinalIgnoreCase));
        // Builds one text for the log entry, for example "Size" bật trục; "Color" tắt trục.
        string moTaDoiTruc = string.Join("; ", doiTruc.Select(t => $"\"{t.Name}\" {(t.IsEnabled ? "bật" : "tắt")} trục"));

        if (!coQuyen)
        {
            // A refused attempt is logged as a warning together with the user, the config and the
            // category.
            _logger.LogWarning(
                "Từ chối đổi trục bảng giá: người dùng {UserId} ({UserName}) thử {MoTa} ở cấu hình danh mục {ConfigId} (danh mục {CategoryId}) nhưng không có quyền",
                model.UpdatedBy, model.UpdatedByUserName, moTaDoiTruc, model.Id, model.CategoryId);

            return Failed("Bạn không có quyền đổi trục bảng giá của danh mục. Đổi trục làm thay đổi cách tính cước của toàn bộ đơn thuộc danh mục này, vui lòng liên hệ quản trị hệ thống.");
        }

        // An allowed change is also logged as a warning, because it changes how fees are computed
        // for the whole category.
        _logger.LogWarning(
            "Đổi trục bảng giá: người dùng {UserId} ({UserName}) {MoTa} ở cấu hình danh mục {ConfigId} (danh mục {CategoryId}). Cách tính cước của danh mục này thay đổi kể từ bây giờ.",
            model.UpdatedBy, model.UpdatedByUserName, moTaDoiTruc, model.Id, model.CategoryId);

        return new BaseResult { Result = Result.Success };
    }

    /// <summary>
    /// Returns the first broken rule as a Fail result, or null when all attributes pass. An empty
    /// or null list passes.
    /// </summary>
    private static BaseResult ValidateAttributes(List<GoodsCategoryAttributeModel> attributes)
    {
        if (attributes == null || attributes.Count == 0)
        {
            return null;
        }

        // Holds the trimmed codes already seen. Add returns false on a repeat, which makes the
        // second "size" in one config fail.
        var maDaDung = new HashSet<string>();

        foreach (var attribute in attributes)
        {
            if (string.IsNullOrWhiteSpace(attribute.Name))
            {
                return Failed("Tên thuộc tính không được để trống");
            }

            // The code is trimmed before it is checked. SyncAttributes and ApDungModel trim it the
            // same way before storing and matching it.
            var code = (attribute.Code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                return Failed($"Mã thuộc tính \"{attribute.Name}\" không được để trống");
            }

            if (!CodePattern.IsMatch(code))
            {
                return Failed($"Mã thuộc tính \"{code}\" chỉ được dùng chữ thường, số và gạch ngang");
            }

            if (!maDaDung.Add(code))
            {
                return Failed($"Mã thuộc tính \"{code}\" bị trùng trong cùng một cấu hình");
            }

            var options = attribute.Options ?? new List<GoodsAttributeOptionModel>();

            // Attribute types not listed here get only the name and code checks.
            switch (attribute.AttributeType)
            {
                case GoodsAttributeType.OptionSingle:
                case GoodsAttributeType.OptionMultiple:
                    if (options.Count == 0)
                    {
                        return Failed($"Thuộc tính \"{attribute.Name}\" phải có ít nhất 1 lựa chọn");
                    }
                    if (options.Any(o => string.IsNullOrWhiteSpace(o.Label)))
                    {
                        return Failed($"Lựa chọn của thuộc tính \"{attribute.Name}\" phải có nhãn");
                    }
                    break;

                // A range needs at least one bound. A range with both bounds must have min no
                // greater than max; for example, 5 to 3 is rejected.
                case GoodsAttributeType.Range:
                    if (options.Count == 0)
                    {
                        return Failed($"Thuộc tính \"{attribute.Name}\" phải có ít nhất 1 khoảng giá trị");
                    }
                    if (options.Any(o => !o.MinValue.HasValue && !o.MaxValue.HasValue))
                    {
                        return Failed($"Mỗi khoảng của thuộc tính \"{attribute.Name}\" phải có giá trị nhỏ nhất hoặc lớn nhất");
                    }
                    if (options.Any(o => o.MinValue.HasValue && o.MaxValue.HasValue && o.MinValue.Value > o.MaxValue.Value))
                    {
                        return Failed($"Khoảng giá trị của thuộc tính \"{attribute.Name}\" có giá trị nhỏ nhất lớn hơn giá trị lớn nhất");
                    }

                    // Overlap is checked only after every range has been confirmed to be
                    // well-formed.
                    var overlap = FindOverlap(options);
                    if (overlap != null)
                    {
                        return Failed($"Các khoảng giá trị của thuộc tính \"{attribute.Name}\" bị chồng nhau: {overlap}");
                    }
                    break;

                // Input attributes take free text from the user, so any submitted option is an
                // error.
                case GoodsAttributeType.Input:
                    if (options.Count > 0)
                    {
                        return Failed($"Thuộc tính \"{attribute.Name}\" kiểu nhập văn bản không được có lựa chọn");
                    }
                    break;
            }
        }

        return null;
    }

    /// <summary>
    /// MinValue null nghĩa là -∞, MaxValue null nghĩa là +∞.
    /// </summary>
    private static string FindOverlap(List<GoodsAttributeOptionModel> options)
    {
        // A missing bound is replaced by the extreme decimal value. A range with no minimum
        // therefore sorts first.
        var sorted = options
            .Select(o => (
                Label: o.Label,
                Min: o.MinValue ?? decimal.MinValue,
                Max: o.MaxValue ?? decimal.MaxValue))
            .OrderBy(r => r.Min)
            .ToList();

        // After sorting by minimum, comparing neighbours is enough. If a later range overlaps an
        // earlier one, then every range sorted between them starts inside the earlier one too.
        for (int i = 1; i < sorted.Count; i++)
        {
            // Shared endpoints count as overlap. For example, 0–10 and 10–20 fail because 10 <=
            // 10, while 0–10 and 11–20 pass.
            if (sorted[i].Min <= sorted[i - 1].Max)
            {
                return $"\"{sorted[i - 1].Label}\" và \"{sorted[i].Label}\"";
            }
        }

        return null;
    }

    private static BaseResult Failed(string message)
    {
        return new BaseResult { Result = Result.Fail, Message = message };
    }

    /// <summary>
    /// Chặn xoá lựa chọn (kể cả khi bỏ cả thuộc tính chứa nó) nếu lựa chọn đó
    /// đang được bảng giá tham chiếu.
    /// </summary>
    private async Task<string> KiemTraXoaLuaChonConOGia(GoodsCategoryConfigModel model)
    {
        // A new config has no stored options, so nothing can be removed.
        if (model.Id <= 0)
        {
            return null;
        }

        var attributeIds = await _attributeRepository.Query()
            .Where(x => x.ConfigId == model.Id && !x.IsDeleted)
            .Select(x => x.Id)
            .ToListAsync();
        if (attributeIds.Count == 0)
        {
            return null;
        }

        var cacLuaChonHienCo = await _optionRepository.Query()
            .Where(x => attributeIds.Contains(x.AttributeId) && !x.IsDeleted)
            .Select(x => new { x.Id, x.AttributeId, x.Label })
            .ToListAsync();
        if (cacLuaChonHienCo.Count == 0)
        {
            return null;
        }

        // Only submitted ids greater than 0 can refer to stored attributes. New attributes have Id
        // 0 and never match.
        var cacThuocTinhGui = model.Attributes ?? new List<GoodsCategoryAttributeModel>();
        var maThuocTinhGui = cacThuocTinhGui
            .Where(m => m.Id > 0)
            .Select(m => m.Id)
            .ToHashSet();

        var cacLuaChonCoTheXoa = new List<OptionToDelete>();
        foreach (var option in cacLuaChonHienCo)
        {
            bool biXoa;
            // If the submitted attributes leave out an option's attribute, every option of that
            // attribute counts as removed.
            if (!maThuocTinhGui.Contains(option.AttributeId))
            {
                biXoa = true;
            }
            else
            {
                // Otherwise an option counts as removed when its id is missing from that
                // attribute's submitted options. For example, stored options 11 and 12 with only
                // 11 submitted makes 12 a candidate.
                var thuocTinh = cacThuocTinhGui.FirstOrDefault(m => m.Id == option.AttributeId);
                var maLuaChonGui = (thuocTinh?.Options ?? new List<GoodsAttributeOptionModel>())
                    .Where(o => o.Id > 0)
                    .Select(o => o.Id)
                    .ToHashSet();
                biXoa = !maLuaChonGui.Contains(option.Id);
            }

            if (biXoa)
            {
                cacLuaChonCoTheXoa.Add(new OptionToDelete(option.Id, option.Label));
            }
        }
        if (cacLuaChonCoTheXoa.Count == 0)
        {
            return null;
        }

        var cacMaLuaChonCoTheXoa = cacLuaChonCoTheXoa.Select(x => x.OptionId).ToList();
        // Collects the distinct candidate option ids that live Price rows still reference.
        var ketQuaDem = await _priceRepository.Query()
            .Where(x => !x.IsDeleted && x.OptionId != null && cacMaLuaChonCoTheXoa.Contains(x.OptionId.Value))
            .Select(x => x.OptionId.Value)
            .Distinct()
            .ToListAsync();

        // PriceReferenceRule builds the message from the candidates and the referenced ids. The
        // null checks in the caller treat a null result as permission to proceed.
        return PriceReferenceRule.ValidateOptionDeletion(cacLuaChonCoTheXoa, ketQuaDem);
    }

    /// <summary>
    /// Khớp thuộc tính và lựa chọn theo Id, không theo Name/Label.
    /// Thuộc tính/lựa chọn bị bỏ thì mềm xoá; thuộc tính mới (Id = 0) trùng mã
    /// với một thuộc tính đã mềm xoá của cấu hình thì được khôi phục.
    /// </summary>
    private async Task SyncAttributes(int configId, List<GoodsCategoryAttributeModel> models, int updatedBy, string updatedByUserName)
    {
        // A null list means every live attribute of the config is soft-deleted.
        models ??= new List<GoodsCategoryAttributeModel>();

        var existingAttributes = await _attributeRepository.Query()
            .Where(x => x.ConfigId == configId && !x.IsDeleted)
            .ToListAsync();

        var keptIds = models.Where(m => m.Id > 0).Select(m => m.Id).ToList();

        // Removals run before the upserts. So if an attribute is dropped and a new one with the
        // same code is added in one save, the row just soft-deleted is restored below.
        foreach (var removed in existingAttributes.Where(e => !keptIds.Contains(e.Id)))
        {
            // The attribute's options are soft-deleted before the attribute itself.
            await SoftDeleteOptions(removed.Id, updatedBy, updatedByUserName);
            removed.IsDeleted = true;
            removed.UpdateCommonInt(updatedBy, updatedByUserName);
            await _attributeRepository.UpdateAsync(removed);
        }

        foreach (var model in models)
        {
            if (model.Id > 0)
            {
                var entity = existingAttributes.FirstOrDefault(e => e.Id == model.Id);
                // A submitted id that is not a live attribute of this config is skipped silently.
                if (entity == null) continue;

                ApDungModel(entity, model);
                entity.UpdateCommonInt(updatedBy, updatedByUserName);
                await _attributeRepository.UpdateAsync(entity);

                await SyncOptions(entity.Id, model.Options, updatedBy, updatedByUserName);
            }
            else
            {
                var code = (model.Code ?? string.Empty).Trim();
                // Matches by the trimmed code among this config's soft-deleted attributes. A match
                // is brought back instead of inserting a second row.
                var softDeleted = await _attributeRepository.QueryAll()
                    .FirstOrDefaultAsync(x => x.ConfigId == configId && x.IsDeleted && x.Code == code);

                if (softDeleted != null)
                {
                    softDeleted.IsDeleted = false;
                    ApDungModel(softDeleted, model);
                    softDeleted.UpdateCommonInt(updatedBy, updatedByUserName);
                    await _attributeRepository.UpdateAsync(softDeleted);

                    // The restored attribute's options stay soft-deleted. SyncOptions therefore
                    // finds no live options, inserts the submitted options that have Id 0, and
                    // skips the rest.
                    await SyncOptions(softDeleted.Id, model.Options, updatedBy, updatedByUserName);
                }
                else
                {
                    var newAttribute = new GoodsCategoryAttribute { ConfigId = configId };
                    ApDungModel(newAttribute, model);
                    newAttribute.UpdateCommonInt(updatedBy, updatedByUserName);
                    await _attributeRepository.InsertAsync(newAttribute);

                    // SyncOptions uses the Id read after InsertAsync, so the insert must have set
                    // the generated key.
                    await SyncOptions(newAttribute.Id, model.Options, updatedBy, updatedByUserName);
                }
            }
        }
    }

    /// <summary>
    /// Copies the editable fields onto an attribute, storing the code trimmed so it matches the
    /// form used in ValidateAttributes and in the restore lookup.
    /// </summary>
    private static void ApDungModel(GoodsCategoryAttribute entity, GoodsCategoryAttributeModel model)
    {
        entity.Name = model.Name;
        entity.Code = (model.Code ?? string.Empty).Trim();
        entity.AttributeType = model.AttributeType;
        entity.IsRequired = model.IsRequired;
        entity.Unit = model.Unit;
        entity.IsPriceAxis = model.IsPriceAxis;
        entity.DisplayOrder = model.DisplayOrder;
    }

    /// <summary>
    /// Options are matched by Id: live options whose id is not submitted are soft-deleted,
    /// submitted ids are updated, and Id 0 entries are inserted.
    /// </summary>
    private async Task SyncOptions(int attributeId, List<GoodsAttributeOptionModel> models, int updatedBy, string updatedByUserName)
    {
        models ??= new List<GoodsAttributeOptionModel>();

        var existingOptions = await _optionRepository.Query()
            .Where(x => x.AttributeId == attributeId && !x.IsDeleted)
            .ToListAsync();

        var keptIds = models.Where(m => m.Id > 0).Select(m => m.Id).ToList();

        foreach (var removed in existingOptions.Where(e => !keptIds.Contains(e.Id)))
        {
            removed.IsDeleted = true;
            removed.UpdateCommonInt(updatedBy, updatedByUserName);
            await _optionRepository.UpdateAsync(removed);
        }

        foreach (var model in models)
        {
            if (model.Id > 0)
            {
                var entity = existingOptions.FirstOrDefault(e => e.Id == model.Id);
                // A submitted option id that is not a live option of this attribute is ignored.
                if (entity == null) continue;

                entity.Label = model.Label;
                entity.Price = model.Price;
                entity.Weight = model.Weight;
                entity.MinValue = model.MinValue;
                entity.MaxValue = model.MaxValue;
                entity.DisplayOrder = model.DisplayOrder;
                entity.UpdateCommonInt(updatedBy, updatedByUserName);
                await _optionRepository.UpdateAsync(entity);
            }
            else
            {
                var entity = new GoodsAttributeOption
                {
                    AttributeId = attributeId,
                    Label = model.Label,
                    Price = model.Price,
                    Weight = model.Weight,
                    MinValue = model.MinValue,
                    MaxValue = model.MaxValue,
                    DisplayOrder = model.DisplayOrder
                };
                entity.UpdateCommonInt(updatedBy, updatedByUserName);
                await _optionRepository.InsertAsync(entity);
            }
        }
    }

    /// <summary>
    /// Marks every live option of the attribute as deleted and saves them together in one
    /// UpdateAsync call. It returns early when there is nothing to mark.
    /// </summary>
    private async Task SoftDeleteOptions(int attributeId, int updatedBy, string updatedByUserName)
    {
        var options = await _optionRepository.Query()
            .Where(x => x.AttributeId == attributeId && !x.IsDeleted)
            .ToListAsync();

        if (options.Count == 0) return;

        foreach (var option in options)
        {
            option.IsDeleted = true;
            option.UpdateCommonInt(updatedBy, updatedByUserName);
        }

        await _optionRepository.UpdateAsync(options);
    }

    #endregion
}

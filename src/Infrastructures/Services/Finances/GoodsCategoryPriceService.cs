/*
 * Reads and writes a per-category price grid stored as Price records. Each cell is keyed by a
 * route (row) and an option of the category's price-axis attribute (column), and belongs to one
 * customer. GetMatrix, UpdateMatrix and InitMatrix each load the active config with LoadConfig,
 * pick the axis with ChonThuocTinhTruc, and resolve the customer scope with ResolveScopeCustomerId
 * before touching any cells. DeleteMatrix and GetCategoriesWithPriceTable query Price records by
 * category directly, and treat customerId 0 as "all customers". Validation failures come back as a
 * BaseResult with Result.Failed, and exceptions raised while writing are caught and returned as
 * Result.Error.
 */
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Triển khai khung trục khoá giá.
    ///
    /// Bảng giá vẫn là bản ghi Price; mỗi ô neo theo một tuyến và một lựa chọn của thuộc tính trục.
    /// </summary>
    public class GoodsCategoryPriceService : IGoodsCategoryPriceService
    {
        private readonly IRepository<Price> _priceRepository;
        private readonly IRepository<Route> _routeRepository;
        /// <summary>
        /// Used only to resolve the default customer when a caller passes customerId 0 to a method
        /// that scopes by customer.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Crm.Customer> _customerRepository;
        /// <summary>
        /// Used by LoadConfig and by GetCategoriesWithPriceTable to look up category names and
        /// pricing modes.
        /// </summary>
        private readonly IRepository<GoodsCategoryConfig> _configRepository;

        public GoodsCategoryPriceService(
            IRepository<Price> priceRepository,
            IRepository<Route> routeRepository,
            IRepository<Lada.Framework.Data.Domains.Crm.Customer> customerRepository,
            IRepository<GoodsCategoryConfig> configRepository)
        {
            _priceRepository = priceRepository;
            _routeRepository = routeRepository;
            _customerRepository = customerRepository;
            _configRepository = configRepository;
        }

        /// <summary>
        /// Returns a grid with one row per route and one column per live axis option. Every early
        /// exit returns the partly filled result with Message set and no rows, not an exception.
        /// customerId 0 means the default customer.
        /// </summary>
        public async Task<GoodsCategoryPriceMatrixItem> GetMatrix(int goodsCategoryId, PriceType priceType = PriceType.ByWeight, int customerId = 0)
        {
            var result = new GoodsCategoryPriceMatrixItem { GoodsCategoryId = goodsCategoryId, PriceType = priceType };

            var config = await LoadConfig(goodsCategoryId);
            if (config == null)
            {
                result.Message = "Danh mục chưa có cấu hình tính giá, hoặc cấu hình đang tắt";
                return result;
            }

            // A config without a loaded Category gives an empty name rather than null.
            result.CategoryName = config.Category?.Name ?? string.Empty;
            result.PricingMode = config.PricingMode;

            var axis = ChonThuocTinhTruc(config);
            if (axis == null)
            {
                result.Message = "Danh mục chưa khai thuộc tính trục bảng giá (kiểu chọn một, bật cờ trục)";
                return result;
            }

            result.PriceAxisAttributeId = axis.Id;
            result.PriceAxisAttributeName = axis.Name;
            // Sorting by DisplayOrder and then Id gives a stable column order even when display
            // orders tie. Every row's cells follow this same order.
            result.Columns = (axis.Options ?? new List<GoodsAttributeOption>())
                .Where(o => !o.IsDeleted)
                .OrderBy(o => o.DisplayOrder)
                .ThenBy(o => o.Id)
                .Select(o => new PriceMatrixColumnItem { OptionId = o.Id, Label = o.Label, DisplayOrder = o.DisplayOrder })
                .ToList();

            if (result.Columns.Count == 0)
            {
                result.Message = $"Thuộc tính trục \"{axis.Name}\" chưa có lựa chọn nào để dựng cột bảng giá";
                return result;
            }

            // A result of 0 means no default customer could be found, so there is no scope to read
            // cells from.
            var scopeCustomerId = await ResolveScopeCustomerId(customerId);
            if (scopeCustomerId == 0)
            {
                result.Message = "Không tìm thấy khách hàng mặc định";
                return result;
            }

            // All routes are loaded, not only those that have prices, so a route with no cells
            // still gets a full row of empty cells.
            var routes = await _routeRepository.Query()
                .OrderBy(r => r.DisplayOrder)
                .ThenBy(r => r.Id)
                .ToListAsync();

            var cells = await _priceRepository.Query()
                .Where(p => p.GoodsCategoryId == goodsCategoryId && p.CustomerId == scopeCustomerId)
                .ToListAsync();

            // This check ignores the customer, so HasPriceTable can be true while CellCount is 0
            // for the scoped customer.
            result.HasPriceTable = await _priceRepository.Query().AnyAsync(p => p.GoodsCategoryId == goodsCategoryId);
            result.CellCount = cells.Count;

            foreach (var route in routes)
            {
                var rowItem = new PriceMatrixRowItem
                {
                    RouteId = route.Id,
                    RouteName = route.Name,
                    RouteRange = $"{route.DistanceMin / 1000} - {route.DistanceMax / 1000} km",
                    DisplayOrder = route.DisplayOrder
                };

                foreach (var column in result.Columns)
                {
                    // If several records share a route and option, the one with the lowest Id is
                    // shown. UpdateMatrix uses the same rule when it matches a new cell to an
                    // existing record.
                    var cell = cells
                        .Where(p => p.RouteId == route.Id && p.OptionId == column.OptionId)
                        .OrderBy(p => p.Id).FirstOrDefault();

                    // A cell with no record gets Id 0, Value 0 and the requested price type.
                    // UpdateMatrix treats Id 0 as "match by route and option, or insert".
                    rowItem.Cells.Add(new PriceMatrixCellItem
                    {
                        Id = cell?.Id ?? 0,
                        RouteId = route.Id,
                        OptionId = column.OptionId,
                        Value = cell?.Value ?? 0,
                        PriceType = cell?.PriceType ?? priceType,
                        StepWeight = cell?.StepWeight ?? 0
                    });
                }

                result.Rows.Add(rowItem);
            }

            return result;
        }

        /// <summary>
        /// Checks run in this order: category id, empty input, the rule check, config, axis, option
        /// membership, customer, then route existence. Any failure returns before a single record
        /// is changed.
        /// </summary>
        public async Task<BaseResult> UpdateMatrix(GoodsCategoryPriceListModel model)
        {
            var result = new BaseResult();

            if (model.GoodsCategoryId <= 0)
            {
                return Failed("Thiếu danh mục hàng hóa của bảng giá");
            }

            // A null cell list counts as empty, and an empty list returns success without reading
            // or writing anything.
            var cells = model.Cells ?? new List<GoodsCategoryPriceCellModel>();
            if (cells.Count == 0)
            {
                return result;
            }

            // Luật TRƯỚC, ghi SAU.
            var drafts = cells.Select(c => new PriceCellDraft(
                c.Id, c.RouteId, c.OptionId, c.Value, model.PriceType, c.StepWeight, c.Xoa)).ToList();

            // Validate returns a message when the drafts break a rule, or null when they pass; any
            // message stops the update.
            var loi = PriceMatrixRule.Validate(drafts);
            if (loi != null)
            {
                return Failed(loi);
            }

            var config = await LoadConfig(model.GoodsCategoryId);
            if (config == null)
            {
                return Failed("Danh mục chưa có cấu hình tính giá, hoặc cấu hình đang tắt");
            }

            var axis = ChonThuocTinhTruc(config);
            if (axis == null)
            {
                return Failed("Danh mục chưa khai thuộc tính trục bảng giá");
            }

            // Only non-deleted options of the axis count as valid. Cells flagged Xoa must also
            // name a valid option and an existing route, or the whole request fails.
            var optionIdHopLe = (axis.Options ?? new List<GoodsAttributeOption>())
                .Where(o => !o.IsDeleted)
                .Select(o => o.Id)
                .ToHashSet();
            // Only the first offending cell is reported, even if several are invalid.
            var optionLa = cells.FirstOrDefault(c => !optionIdHopLe.Contains(c.OptionId));
            if (optionLa != null)
            {
                return Failed($"Lựa chọn {optionLa.OptionId} không thuộc thuộc tính trục \"{axis.Name}\"");
            }

            var scopeCustomerId = await ResolveScopeCustomerId(model.CustomerId);
            if (scopeCustomerId == 0)
            {
                return Failed("Không tìm thấy khách hàng mặc định");
            }

            // Every route id is loaded so each cell's RouteId can be checked in memory.
            var routeIdHopLe = await _routeRepository.Query().Select(r => r.Id).ToListAsync();
            var tuyenLa = cells.FirstOrDefault(c => !routeIdHopLe.Contains(c.RouteId));
            if (tuyenLa != null)
            {
                return Failed($"Tuyến {tuyenLa.RouteId} không tồn tại");
            }

            try
            {
                // Only records for this category and customer are loaded. A cell Id that belongs
                // to another customer or category is not found here, so that cell is skipped.
                var current = await _priceRepository.Query()
                    .Where(p => p.GoodsCategoryId == model.GoodsCategoryId && p.CustomerId == scopeCustomerId)
                    .ToListAsync();

                // This count is taken before any record is changed, from the current ids and the
                // drafts. It is passed to WarnPriceListLost once the writes are done.
                var soOConLai = PriceMatrixRule.CountRemainingCells(current.Select(p => p.Id), drafts);

                var themMoi = new List<Price>();
                var capNhat = new List<Price>();

                foreach (var cell in cells)
                {
                    // A deleted cell is soft-deleted through IsDeleted, and only if it has an Id
                    // that matches a loaded record. A deleted cell with Id 0 does nothing.
                    if (cell.Xoa)
                    {
                        if (cell.Id > 0)
                        {
                            var price = current.FirstOrDefault(p => p.Id == cell.Id);
                            if (price != null)
                            {
                                price.IsDeleted = true;
                                Stamp(price, model.UpdatedBy, model.UpdatedByUserName);
                                capNhat.Add(price);
                            }
                        }
                        continue;
                    }

                    // Updating by Id also overwrites RouteId and OptionId, so an edit can move a
                    // record to a different cell. An Id with no matching record is skipped, not
                    // inserted.
                    if (cell.Id > 0)
                    {
                        var price = current.FirstOrDefault(p => p.Id == cell.Id);
                        if (price != null)
                        {
                            price.Value = cell.Value;
                            price.RouteId = cell.RouteId;
                            price.OptionId = cell.OptionId;
                            price.PriceType = model.PriceType;
                            price.StepWeight = cell.StepWeight;
                            Stamp(price, model.UpdatedBy, model.UpdatedByUserName);
                            capNhat.Add(price);
                        }

                        continue;
                    }

                    // Sửa thẳng trên bảng hiển thị có thể đụng ô đã có — đổi sang SỬA ô đó,
                    // không thêm bản ghi song song cùng một ô.
                    var coSan = current.Where(p => p.RouteId == cell.RouteId && p.OptionId == cell.OptionId)
                        .OrderBy(p => p.Id).FirstOrDefault();
                    // Here the matched record already has the cell's route and option, so only the
                    // value, price type and step weight change.
                    if (coSan != null)
                    {
                        coSan.Value = cell.Value;
                        coSan.PriceType = model.PriceType;
                        coSan.StepWeight = cell.StepWeight;
                        Stamp(coSan, model.UpdatedBy, model.UpdatedByUserName);
                        capNhat.Add(coSan);
                        continue;
                    }

                    // A new record takes the customer from the resolved scope, not straight from
                    // the model. Its weight bounds are 0 and its name is empty.
                    themMoi.Add(new Price
                    {
                        Name = string.Empty,
                        RouteId = cell.RouteId,
                        CustomerId = scopeCustomerId,
                        GoodsCategoryId = model.GoodsCategoryId,
                        OptionId = cell.OptionId,
                        PriceType = model.PriceType,
                        Value = cell.Value,
                        StepWeight = cell.StepWeight,
                        MinWeight = 0,
                        MaxWeight = 0,
                        CreatedBy = model.UpdatedBy,
                        CreatedByUserName = model.UpdatedByUserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        CreatedTime = DateTimeHelper.CurrentTime(),
                        UpdatedTime = DateTimeHelper.CurrentTime()
                    });
                }

                // Updates and inserts are sent as two separate repository calls. An exception from
                // either is caught below and returned as Result.Error.
                if (capNhat.Any())
                {
                    await _priceRepository.UpdateAsync(capNhat);
                }

                if (themMoi.Any())
                {
                    await _priceRepository.InsertAsync(themMoi);
                }

                // A non-null warning replaces the message while Result stays at its default, so
                // the call still reports success.
                var ds = PriceMatrixRule.WarnPriceListLost(config.Category?.Name, soOConLai);
                if (ds != null)
                {
                    result.Message = ds;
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
        /// Adds only the cells that are missing for the chosen routes and all live options;
        /// existing cells are never overwritten. Each new cell always uses PriceType.ByWeight,
        /// whatever the current grid uses.
        /// </summary>
        public async Task<BaseResult> InitMatrix(InitGoodsCategoryPriceMatrixModel model)
        {
            if (model.GoodsCategoryId <= 0)
            {
                return Failed("Thiếu danh mục hàng hóa");
            }

            // Only the base value is checked for being negative; the per-option factors are not
            // checked.
            if (model.BaseValue < 0)
            {
                return Failed("Giá gốc không được âm");
            }

            var result = new BaseResult();

            var config = await LoadConfig(model.GoodsCategoryId);
            if (config == null)
            {
                return Failed("Danh mục chưa có cấu hình tính giá, hoặc cấu hình đang tắt");
            }

            var axis = ChonThuocTinhTruc(config);
            if (axis == null)
            {
                return Failed("Danh mục chưa khai thuộc tính trục bảng giá");
            }

            // This is the same option filter and order as the GetMatrix columns, so the new cells
            // line up with the displayed grid.
            var options = (axis.Options ?? new List<GoodsAttributeOption>())
                .Where(o => !o.IsDeleted)
                .OrderBy(o => o.DisplayOrder)
                .ThenBy(o => o.Id)
                .ToList();
            if (options.Count == 0)
            {
                return Failed($"Thuộc tính trục \"{axis.Name}\" chưa có lựa chọn nào để dựng cột bảng giá");
            }

            var scopeCustomerId = await ResolveScopeCustomerId(model.CustomerId);
            if (scopeCustomerId == 0)
            {
                return Failed("Không tìm thấy khách hàng mặc định");
            }

            // A null or empty RouteIds means every route. Ids that match no route are simply
            // ignored, and if none match, the call fails below.
            var routeQuery = _routeRepository.Query();
            if (model.RouteIds != null && model.RouteIds.Count > 0)
            {
                var routeIds = model.RouteIds;
                routeQuery = routeQuery.Where(r => routeIds.Contains(r.Id));
            }

            var routes = await routeQuery.ToListAsync();
            if (routes.Count == 0)
            {
                return Failed("Không có tuyến nào để khởi tạo bảng giá");
            }

            // If a factor is given more than once for the same OptionId, the first one wins.
            // Factors for options outside the axis are never used.
            var heSoTheoLuaChon = (model.OptionFactors ?? new List<PriceMatrixOptionFactorModel>())
                .GroupBy(f => f.OptionId)
                .ToDictionary(g => g.Key, g => g.First().Factor);

            try
            {
                // Only the route and option pairs are projected, because existence is all that
                // matters here.
                var current = await _priceRepository.Query()
                    .Where(p => p.GoodsCategoryId == model.GoodsCategoryId && p.CustomerId == scopeCustomerId)
                    .Select(p => new { p.RouteId, p.OptionId })
                    .ToListAsync();

                var isExisting = current
                    .Select(p => (p.RouteId, p.OptionId))
                    .ToHashSet();

                var themMoi = new List<Price>();
                foreach (var route in routes)
                {
                    foreach (var option in options)
                    {
                        if (isExisting.Contains((route.Id, option.Id)))
                        {
                            continue;
                        }

                        // An option with no factor uses 1. For example, BaseValue 100000 with
                        // factor 1.5 gives 150000, and an option without a factor gives 100000.
                        var heSo = heSoTheoLuaChon.TryGetValue(option.Id, out var factor) ? factor : 1m;

                        themMoi.Add(new Price
                        {
                            Name = string.Empty,
                            RouteId = route.Id,
                            CustomerId = scopeCustomerId,
                            GoodsCategoryId = model.GoodsCategoryId,
                            OptionId = option.Id,
                            PriceType = PriceType.ByWeight,
                            Value = model.BaseValue * heSo,
                            StepWeight = 0,
                            MinWeight = 0,
                            MaxWeight = 0,
                            CreatedBy = model.UpdatedBy,
                            CreatedByUserName = model.UpdatedByUserName,
                            UpdatedBy = model.UpdatedBy,
                            UpdatedByUserName = model.UpdatedByUserName,
                            CreatedTime = DateTimeHelper.CurrentTime(),
                            UpdatedTime = DateTimeHelper.CurrentTime()
                        });
                    }
                }

                // When every pair already exists, nothing is written and the call still succeeds
                // with an informational message.
                if (themMoi.Count == 0)
                {
                    result.Message = "Bảng giá đã đủ ô, không sinh thêm ô nào";
                    return result;
                }

                await _priceRepository.InsertAsync(themMoi);

                // With 3 routes, 4 options and 2 cells already present, 10 cells are created, and
                // the message reports 10 cells for 3 routes × 4 options.
                result.Message = $"Đã sinh {themMoi.Count} ô giá cho {routes.Count} tuyến × {options.Count} lựa chọn. "
                    + "Từ giờ danh mục này tra BẢNG GIÁ RIÊNG, không tính theo trọng lượng nữa.";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Unlike the other methods, customerId 0 here means every customer, not the default
        /// customer. Cells are soft-deleted through IsDeleted rather than removed.
        /// </summary>
        public async Task<BaseResult> DeleteMatrix(int goodsCategoryId, int updatedBy, string updatedByUserName, int customerId = 0)
        {
            if (goodsCategoryId <= 0)
            {
                return Failed("Thiếu danh mục hàng hóa");
            }

            var result = new BaseResult();

            try
            {
                // Mặc định huỷ bảng giá CỦA MỌI KHÁCH (danh mục quay về tính cước theo trọng lượng).
                // Truyền customerId để chỉ huỷ riêng bảng giá của một khách — các khách còn lại
                // giữ bảng giá, nên KHÔNG đụng GoodsCategoryConfig.PricingMode (cờ danh mục dùng chung).
                var query = _priceRepository.Query().Where(p => p.GoodsCategoryId == goodsCategoryId);
                if (customerId > 0)
                {
                    query = query.Where(p => p.CustomerId == customerId);
                }

                var cells = await query.ToListAsync();

                if (cells.Count == 0)
                {
                    result.Message = "Danh mục chưa có bảng giá riêng";
                    return result;
                }

                // Each cell is flagged and stamped in memory first, then all of them are saved in
                // one UpdateAsync call.
                foreach (var cell in cells)
                {
                    cell.IsDeleted = true;
                    Stamp(cell, updatedBy, updatedByUserName);
                }

                await _priceRepository.UpdateAsync(cells);

                // Thanks to short-circuiting, the extra check runs only for a single-customer
                // delete. It picks which message to show and changes no data.
                var conGiaRieng = customerId > 0
                    && await _priceRepository.Query().AnyAsync(p => p.GoodsCategoryId == goodsCategoryId);

                result.Message = conGiaRieng
                    ? $"Đã xoá {cells.Count} ô giá của khách này. Danh mục VẪN còn bảng giá riêng ở khách khác."
                    : $"Đã xoá {cells.Count} ô giá. Danh mục quay về tính cước theo TRỌNG LƯỢNG.";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Lists each category that has Price records, with its cell count and distinct route
        /// count. customerId 0 counts records across all customers.
        /// </summary>
        public async Task<List<GoodsCategoryPriceTableItem>> GetCategoriesWithPriceTable(int customerId = 0)
        {
            // Records without a category are excluded, which is what makes the non-null assertion
            // on GoodsCategoryId below hold.
            var query = _priceRepository.Query().Where(p => p.GoodsCategoryId != null);
            if (customerId > 0)
            {
                query = query.Where(p => p.CustomerId == customerId);
            }

            var nhom = await query
                .Select(p => new { GoodsCategoryId = p.GoodsCategoryId!.Value, p.RouteId })
                .ToListAsync();

            // Grouping happens in memory after the projection. For example, 8 records over 2
            // routes for one category give CellCount 8 and RouteCount 2.
            var tong = nhom
                .GroupBy(p => p.GoodsCategoryId)
                .Select(g => new
                {
                    GoodsCategoryId = g.Key,
                    CellCount = g.Count(),
                    RouteCount = g.Select(p => p.RouteId).Distinct().Count()
                })
                .ToList();

            if (tong.Count == 0)
            {
                return new List<GoodsCategoryPriceTableItem>();
            }

            var categoryIds = tong.Select(n => n.GoodsCategoryId).ToList();
            // Configs here are loaded without the IsActive filter that LoadConfig applies, so
            // categories with an inactive config still get their name and mode.
            var configs = await _configRepository.Query()
                .Include(c => c.Category)
                .Where(c => categoryIds.Contains(c.CategoryId))
                .ToListAsync();

            return tong.Select(n =>
            {
                // A category with no config gets an empty name and falls back to
                // GoodsPricingMode.ByWeight.
                var config = configs.FirstOrDefault(c => c.CategoryId == n.GoodsCategoryId);

                return new GoodsCategoryPriceTableItem
                {
                    GoodsCategoryId = n.GoodsCategoryId,
                    CategoryName = config?.Category?.Name ?? string.Empty,
                    PricingMode = config?.PricingMode ?? GoodsPricingMode.ByWeight,
                    CellCount = n.CellCount,
                    RouteCount = n.RouteCount
                };
            })
            .OrderBy(i => i.CategoryName)
            .ToList();
        }

        /// <summary>
        /// Kéo cấu hình đang bật của danh mục — cột bảng giá lấy theo thuộc
        /// tính trục, không phải theo tổ hợp. Lựa chọn đã bị xoá thì bỏ cột đó.
        /// </summary>
        private async Task<GoodsCategoryConfig?> LoadConfig(int goodsCategoryId)
        {
            // Returns null when the category has no active config. The filtered includes load only
            // non-deleted attributes and options, and the callers apply the same IsDeleted checks
            // again in memory.
            return await _configRepository.Query()
                .Include(x => x.Category)
                .Include(x => x.Attributes!.Where(a => !a.IsDeleted))
                .ThenInclude(a => a.Options!.Where(o => !o.IsDeleted))
                .FirstOrDefaultAsync(x => x.CategoryId == goodsCategoryId && x.IsActive);
        }

        /// <summary>
        /// Trục khoá giá là THUỘC TÍNH ĐANG ĐẨY GIÁ. Chọn một lựa chọn, không phải tổ hợp,
        /// nên chỉ thuộc tính loại Selection mới ứng viên — kiểu nhập tay / file / bảng không
        /// có lựa chọn cố định để dựng cột. Trùng cờ (>1) thì lấy thuộc tính có thứ tự hiển
        /// thị nhỏ nhất — không chặn.
        /// </summary>
        private static GoodsCategoryAttribute? ChonThuocTinhTruc(GoodsCategoryConfig config)
        {
            // Returns null when no attribute qualifies, and every caller turns that into an error
            // message. Ties on DisplayOrder are broken by the lower Id.
            return (config.Attributes ?? new List<GoodsCategoryAttribute>())
                .Where(a => !a.IsDeleted && a.IsPriceAxis && a.AttributeType == GoodsAttributeType.Selection)
                .OrderBy(a => a.DisplayOrder)
                .ThenBy(a => a.Id)
                .FirstOrDefault();
        }

        private async Task<int> ResolveScopeCustomerId(int customerId)
        {
            // A positive id is returned as is, without checking that the customer exists.
            if (customerId > 0)
            {
                return customerId;
            }

            // Callers treat a result of 0 as "no default customer" and stop.
            return await DefaultCustomerResolver.ResolveDefaultCustomerIdAsync(_customerRepository);
        }

        /// <summary>
        /// Changes only the update audit fields; the creation fields are left as they were.
        /// </summary>
        private static void Stamp(Price price, int updatedBy, string? updatedByUserName)
        {
            price.UpdatedBy = updatedBy;
            price.UpdatedByUserName = updatedByUserName;
            price.UpdatedTime = DateTimeHelper.CurrentTime();
        }

        /// <summary>
        /// Builds the failure result returned by every validation exit in this class.
        /// </summary>
        private static BaseResult Failed(string message)
        {
            return new BaseResult
            {
                Result = Result.Failed,
                Message = message
            };
        }
    }
}

/*
 * Reads, edits, copies and exports price tables, where each table is the set of price rows for one
 * customer, an optional goods category and a price type. Customer Id 0 or below stands for the
 * default customer, which ResolveScopeCustomerId looks up; a result of 0 means there is none, and
 * every public method stops early on it. Reads and writes select rows through PriceListScope, then
 * soft-delete, update or insert through the price repository. Copying between goods categories
 * first maps price-axis options by label with BuildAxisOptionMap, then matches rows on route,
 * option and weight range.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Export;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Fees;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Has no state of its own beyond the injected repositories and fee config provider, so
    /// concurrent calls share only what those dependencies share.
    /// </summary>
    public class PriceService : IPriceService
    {
        private readonly IRepository<Price> _priceRepository;
        private readonly IRepository<Route> _routeRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Category> _categoryRepository;
        private readonly IRepository<GoodsCategoryConfig> _goodsCategoryConfigRepository;
        /// <summary>
        /// Supplies the DefaultStepWeight value that UpdatePriceList checks and stamps on every
        /// newly inserted row.
        /// </summary>
        private readonly IFeeConfigProvider _feeConfigProvider;

        public PriceService(IRepository<Price> priceRepository,
            IRepository<Customer> customerRepository,
            IRepository<Route> routeRepository,
            IRepository<Category> categoryRepository,
            IRepository<GoodsCategoryConfig> goodsCategoryConfigRepository,
            IFeeConfigProvider feeConfigProvider)
        {
            _priceRepository = priceRepository;
            _customerRepository = customerRepository;
            _routeRepository = routeRepository;
            _categoryRepository = categoryRepository;
            _goodsCategoryConfigRepository = goodsCategoryConfigRepository;
            _feeConfigProvider = feeConfigProvider;
        }

        /// <summary>
        /// Returns the price table for one scope together with the full route list, which the
        /// caller needs to lay out the grid even when no prices exist yet.
        /// </summary>
        public async Task<PriceListModel> GetPriceList(int customerId, int? goodsCategoryId, PriceType priceType)
        {
            var model = new PriceListModel { PriceType = priceType, GoodsCategoryId = goodsCategoryId };
            // A positive customerId is used as is; 0 or below is replaced by the default
            // customer's Id.
            var scopeCustomerId = await ResolveScopeCustomerId(customerId);
            if (scopeCustomerId == 0)
            {
                // No default customer could be found, so the model carries only the requested
                // PriceType and GoodsCategoryId, with no CustomerId, prices or routes.
                return model;
            }
            model.CustomerId = scopeCustomerId;

            var priceList = await _priceRepository.Query()
                .Where(PriceListScope.Of(scopeCustomerId, goodsCategoryId, priceType))
                .Select(p => p.ToPriceDetailModel())
                .ToListAsync();
            // PriceList is assigned only when rows were found, so an empty scope keeps whatever
            // initial value the model gives it.
            if (priceList.Any())
            {
                model.PriceList = priceList;
            }

            // Routes are not filtered by scope: every route is returned in DisplayOrder, whether
            // or not it has prices.
            model.Routes = await _routeRepository.Query()
                .OrderBy(r => r.DisplayOrder)
                .Select(r => r.ToItem())
                .ToListAsync();

            return model;
        }

        /// <summary>
        /// Passing customer 0 routes the call to the default customer, and the null category
        /// selects the general table.
        /// </summary>
        public Task<PriceListModel> GetDefaultPriceList(PriceType priceType)
            => GetPriceList(0, null, priceType);

        /// <summary>
        /// Syncs the stored scope with the client's list: entries with Id 0 are inserted, entries
        /// with a positive Id update the value of the matching stored row, and stored rows whose Id
        /// the client no longer sends are soft-deleted. Any exception becomes an EXCEPTION result
        /// carrying its message.
        /// </summary>
        public async Task<BaseResult> UpdatePriceList(PriceListModel model)
        {
            var result = new BaseResult();
            var scopeCustomerId = await ResolveScopeCustomerId(model.CustomerId);
            if (scopeCustomerId == 0)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy khách hàng mặc định";
                return result;
            }
            try
            {
                // This snapshot is loaded before any insert, so rows inserted below are never in
                // it and cannot be picked for deletion or update in the same call.
                var priceList = await _priceRepository.Query()
                    .Where(PriceListScope.Of(scopeCustomerId, model.GoodsCategoryId, model.PriceType))
                    .ToListAsync();
                // An empty incoming list means the client cleared the table: every row in the
                // scope is soft-deleted and stamped, and nothing is inserted.
                if (!model.PriceList.Any())
                {
                    foreach (var price in priceList)
                    {
                        price.IsDeleted = true; price.UpdatedBy = model.UpdatedBy; price.UpdatedByUserName = model.UpdatedByUserName; price.UpdatedTime = DateTimeHelper.CurrentTime();
                    }
                    await _priceRepository.UpdateAsync(priceList);
                    return result;
                }

                // An Id of 0 marks a cell that is not stored yet.
                var addPriceList = model.PriceList.Where(p => p.Id == 0).ToList();
                if (addPriceList.Any())
                {
                    // Bước cân mặc định phải hợp lệ với loại bảng giá trước khi thêm dòng mới.
                    var stepWeightCfg = await _feeConfigProvider.GetValueAsync("DefaultStepWeight");
                    // The fee config value is rounded half away from zero to whole grams, so 2.5
                    // becomes 3 and -2.5 becomes -3.
                    var stepWeightGram = (int)Math.Round(stepWeightCfg, MidpointRounding.AwayFromZero);
                    // A non-null return is an error text. Returning at this point means no insert,
                    // update or delete happens for the whole request.
                    var stepWeightError = PriceMatrixRule.ValidateStepWeight(model.PriceType, stepWeightGram);
                    if (stepWeightError != null)
                    {
                        result.Result = Result.ERROR;
                        result.Message = $"{stepWeightError} (cấu hình DefaultStepWeight đang là {stepWeightCfg})";
                        return result;
                    }

                    var rows = new List<Price>();
                    foreach (var item in addPriceList)
                    {
                        // Incoming weights are multiplied by 1000 before storage, so a row sent as
                        // 2 to 5 becomes 2000 to 5000; the export divides by 1000 again and labels
                        // the range in kg. Only new rows get a StepWeight, and only new rows take
                        // their RouteId and weight range from the client.
                        rows.Add(new Price
                        {
                            Name = "",
                            RouteId = item.RouteId,
                            MinWeight = item.MinWeight * 1000,
                            MaxWeight = item.MaxWeight * 1000,
                            CustomerId = scopeCustomerId,
                            GoodsCategoryId = model.GoodsCategoryId,
                            PriceType = model.PriceType,
                            Value = item.Value,
                            CreatedBy = model.UpdatedBy,
                            CreatedByUserName = model.UpdatedByUserName,
                            UpdatedBy = model.UpdatedBy,
                            UpdatedByUserName = model.UpdatedByUserName,
                            StepWeight = stepWeightGram,
                            CreatedTime = DateTimeHelper.CurrentTime(),
                            UpdatedTime = DateTimeHelper.CurrentTime()
                        });
                    }
                    if (rows.Any())
                    {
                        await _priceRepository.InsertAsync(rows);
                    }
                }
                // Cập nhật theo Id của từng ô giá.
                var updatePriceList = model.PriceList.Where(p => p.Id > 0).ToList();
                // Only Value and the audit fields are changed on existing rows; a changed route or
                // weight range sent by the client is ignored.
                var rowsToUpdate = new List<Price>();
                foreach (var updatePriceItem in updatePriceList)
                {
                    // An Id that is not in this scope's snapshot, for example a row of another
                    // customer, finds no match and is skipped instead of being updated.
                    var dbRow = priceList.FirstOrDefault(p => p.Id == updatePriceItem.Id);
                    if (dbRow == null || dbRow.Id <= 0) continue;
                    dbRow.Value = updatePriceItem.Value;
                    dbRow.UpdatedBy = model.UpdatedBy;
                    dbRow.UpdatedByUserName = model.UpdatedByUserName;
                    dbRow.UpdatedTime = DateTimeHelper.CurrentTime();
                    rowsToUpdate.Add(dbRow);
                }
                if (rowsToUpdate.Any())
                {
                    await _priceRepository.UpdateAsync(rowsToUpdate);
                }
                // Xoá mềm các ô không còn trong danh sách client gửi lên.
                var keptIds = model.PriceList.Where(m => m.Id > 0).Select(m => m.Id).ToList();
                // Only positive Ids count as kept, so the Id 0 rows inserted above have no effect
                // on which stored rows are deleted.
                var deleteRows = PriceListScope.SelectRowsToDelete(priceList, keptIds);
                if (deleteRows.Any())
                {
                    foreach (var d in deleteRows)
                    {
                        d.IsDeleted = true;
                        d.UpdatedBy = model.UpdatedBy;
                        d.UpdatedByUserName = model.UpdatedByUserName;
                        d.UpdatedTime = DateTimeHelper.CurrentTime();
                    }
                    await _priceRepository.UpdateAsync(deleteRows);
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Mutates the caller's model before delegating, so CustomerId 0 resolves to the default
        /// customer and the general, category-less table is written.
        /// </summary>
        public Task<BaseResult> UpdateDefaultPriceList(PriceListModel model)
        {
            model.CustomerId = 0;
            model.GoodsCategoryId = null;
            return UpdatePriceList(model);
        }

        /// <summary>
        /// Liệt kê các phạm vi giá (loại hàng × loại dịch vụ) của khách, dựng từ bảng giá.
        /// Khách không phải khách mặc định được kế thừa các phạm vi của khách mặc định mà mình chưa khai.
        /// </summary>
        public async Task<List<PriceScopeItem>> GetPriceScopes(int customerId)
        {
            // For a default customer that does not exist this returns an empty list without
            // reading any prices.
            var scopeCustomerId = await ResolveScopeCustomerId(customerId);
            if (scopeCustomerId == 0)
            {
                return new List<PriceScopeItem>();
            }
            // Looked up separately because a positive customerId skips ResolveScopeCustomerId's
            // own lookup.
            var defaultCustomerId = await DefaultCustomerResolver.ResolveDefaultCustomerIdAsync(_customerRepository);

            var ownList = await CountScopes(scopeCustomerId);
            // A request for the default customer itself, or a setup with no default customer,
            // skips inheritance and lists only the customer's own scopes.
            if (scopeCustomerId != defaultCustomerId && defaultCustomerId > 0)
            {
                // A scope is declared when the customer owns at least one row with that category
                // and price type, whatever the row count.
                var declared = ownList
                    .Select(p => (p.GoodsCategoryId, p.PriceType))
                    .ToHashSet();
                var defaultScopes = await CountScopes(defaultCustomerId);
                foreach (var dp in defaultScopes)
                {
                    if (!declared.Contains((dp.GoodsCategoryId, dp.PriceType)))
                    {
                        // An inherited scope is relabelled to the requesting customer but keeps
                        // the default customer's RowCount.
                        dp.CustomerId = scopeCustomerId;
                        dp.IsInherited = true;
                        ownList.Add(dp);
                    }
                }
            }

            await ResolveScopeNames(ownList);
            // false sorts before true, so general scopes (no category) come first, then the
            // category scopes by name, then by price type within each name.
            return ownList
                .OrderBy(p => p.GoodsCategoryId.HasValue)
                .ThenBy(p => p.GoodsCategoryName)
                .ThenBy(p => p.PriceType)
                .ToList();
        }

        /// <summary>
        /// Loads only the category and price type of each of the customer's rows, then groups them
        /// in memory so that each distinct pair gives one scope with its row count.
        /// </summary>
        private async Task<List<PriceScopeItem>> CountScopes(int customerId)
        {
            var rows = await _priceRepository.Query()
                .Where(p => p.CustomerId == customerId)
                .Select(p => new { p.GoodsCategoryId, p.PriceType })
                .ToListAsync();
            return rows
                .GroupBy(p => new { p.GoodsCategoryId, p.PriceType })
                .Select(g => new PriceScopeItem
                {
                    CustomerId = customerId,
                    GoodsCategoryId = g.Key.GoodsCategoryId,
                    PriceType = g.Key.PriceType,
                    RowCount = g.Count(),
                    IsInherited = false
                })
                .ToList();
        }

        /// <summary>
        /// Fills GoodsCategoryName with a single query; general scopes keep no name.
        /// </summary>
        private async Task ResolveScopeNames(List<PriceScopeItem> phamViList)
        {
            var categoryIds = phamViList.Where(p => p.GoodsCategoryId.HasValue).Select(p => p.GoodsCategoryId!.Value).Distinct().ToList();
            if (!categoryIds.Any())
            {
                return;
            }
            var catNames = await _categoryRepository.Query()
                .Where(c => categoryIds.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToDictionaryAsync(c => c.Id, c => c.Name);
            foreach (var phamVi in phamViList.Where(p => p.GoodsCategoryId.HasValue))
            {
                // A category that is missing from the lookup, or whose name is null, gets an empty
                // name, so the later sort never compares nulls.
                phamVi.GoodsCategoryName = catNames.TryGetValue(phamVi.GoodsCategoryId!.Value, out var n) ? n ?? "" : "";
            }
        }

        /// <summary>Mặc định `CustomerId = 0` ⇒ khách mặc định. `0` là một giá trị *hợp lệ*, không phải lỗi — đừng tra khách mang Id 0.</summary>
        private async Task<int> ResolveScopeCustomerId(int customerId)
        {
            if (customerId > 0)
            {
                return customerId;
            }
            // Gives 0 when no default customer is resolved, and callers read that 0 as not found.
            var defaultCustomerId = await DefaultCustomerResolver.ResolveDefaultCustomerIdAsync(_customerRepository);
            return defaultCustomerId;
        }

        /// <summary>
        /// Writes the default customer's table of one price type to an Excel file at filePath, with
        /// routes down the rows and weight ranges across the columns. If the default customer has
        /// no rows, the result keeps its initial Result and no Url is set.
        /// </summary>
        public async Task<ExportResult> ExportDefaultPriceList(string filePath, PriceType priceType)
        {
            var result = new ExportResult();
            var defaultCustomerId = await ResolveScopeCustomerId(0);
            if (defaultCustomerId == 0)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy khách hàng mặc định";
                return result;
            }
            // Uses DefaultPriceListScope, not PriceListScope, so the set of rows exported is
            // decided there and may differ from the one the editor shows.
            var priceList = await _priceRepository.Query()
                .Where(DefaultPriceListScope.DefaultPriceListOf(defaultCustomerId, priceType))
                .ToListAsync();
            if (priceList.Any())
            {
                var routeList = await _routeRepository.Query().OrderBy(r => r.DisplayOrder).Select(r => r.ToItem()).ToListAsync();
                // Collects the distinct (MinWeight, MaxWeight) pairs, which become the columns.
                // Ranges that overlap but differ, such as 0–2000 and 0–3000, give separate
                // columns.
                var weightRangeList = new List<WeightRangeModel>();
                foreach (var price in priceList)
                {
                    var containsWeightRange = weightRangeList.Any(w => w.Min == price.MinWeight && w.Max == price.MaxWeight);
                    if (!containsWeightRange)
                    {
                        weightRangeList.Add(new WeightRangeModel { Min = price.MinWeight, Max = price.MaxWeight });
                    }
                }
                // Sorting by Min alone leaves ranges with the same Min in the order they were
                // first met.
                weightRangeList = weightRangeList.OrderBy(weightRange => weightRange.Min).ToList();
                var file = new FileInfo(filePath);
                try
                {
                    // ExcelPackage opens an existing file at this path rather than replacing it,
                    // so a file that already has a sheet with this name makes Add throw; the catch
                    // reports that as ERROR.
                    using (var excel = new ExcelPackage(file))
                    {
                        var worksheet = excel.Workbook.Worksheets.Add("Giá theo khoảng");
                        ExcelStyle priceStyle = worksheet.Cells["A1"].Style;
                        priceStyle.Font.Name = "Times New Roman";
                        priceStyle.Font.Size = 11;
                        priceStyle.Font.Bold = true;
                        priceStyle.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        priceStyle.VerticalAlignment = ExcelVerticalAlignment.Center;


                        // Column 1 holds the route name and column 2 its distance range; weight
                        // ranges start at column 3.
                        worksheet.Cells[1,1].Value = "TUYẾN";
                        worksheet.Cells[1, 1].Style.Font.Name = "Times New Roman";
                        worksheet.Cells[1, 1].Style.Font.Size = 11;
                        worksheet.Cells[1, 1].Style.Font.Bold = true;
                        worksheet.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        worksheet.Cells[1, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        worksheet.Cells[1, 2].Value = "KHOẢNG CÁCH";
                        worksheet.Cells[1, 2].Style.Font.Name = "Times New Roman";
                        worksheet.Cells[1, 2].Style.Font.Size = 11;
                        worksheet.Cells[1, 2].Style.Font.Bold = true;
                        worksheet.Cells[1, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        worksheet.Cells[1, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        int columnWeightRangeIndex = 2;

                        foreach (var weightRange in weightRangeList)
                        {
                            // With the sorted ranges (0,2000) and (2000,5000), the headers go to
                            // column 3 as "0 - 2 kg" and to column 4 as "2 - 5 kg".
                            columnWeightRangeIndex += 1;

                            worksheet.Cells[1, columnWeightRangeIndex].Value = $"{weightRange.Min/1000} - {weightRange.Max/1000} kg";
                            worksheet.Cells[1, columnWeightRangeIndex].Style.Font.Name = "Times New Roman";
                            worksheet.Cells[1, columnWeightRangeIndex].Style.Font.Size = 11;
                            worksheet.Cells[1, columnWeightRangeIndex].Style.Font.Bold = true;
                            worksheet.Cells[1, columnWeightRangeIndex].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            worksheet.Cells[1, columnWeightRangeIndex].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        }
                        
                        // Row 1 is the header, so the first route goes on row 2 and each route
                        // takes exactly one row, including routes with no prices.
                        var rowIndex = 2;

                        foreach (var route in routeList)
                        {
                            worksheet.Cells[rowIndex, 1].Value = route.Name;
                            worksheet.Cells[rowIndex, 1].Style.Font.Name = "Times New Roman";
                            worksheet.Cells[rowIndex, 1].Style.Font.Size = 11;
                            worksheet.Cells[rowIndex, 1].Style.Font.Bold = true;
                            worksheet.Cells[rowIndex, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            worksheet.Cells[rowIndex, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                            // The route distances are divided by 1000 and labelled km, the same
                            // way weights are divided and labelled kg.
                            worksheet.Cells[rowIndex, 2].Value = $"{route.DistanceMin/1000} - {route.DistanceMax/1000} km";
                            worksheet.Cells[rowIndex, 2].Style.Font.Name = "Times New Roman";
                            worksheet.Cells[rowIndex, 2].Style.Font.Size = 11;
                            worksheet.Cells[rowIndex, 2].Style.Font.Bold = true;
                            worksheet.Cells[rowIndex, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                            worksheet.Cells[rowIndex, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                            // For each price of the route, the inner loop scans every range and
                            // writes the value only into the column whose Min and Max both match,
                            // so a price is placed by its range and not by its position.
                            var routePriceList = priceList.FindAll(p => p.RouteId == route.Id).OrderBy(p => p.MinWeight);
                            foreach (var price in routePriceList)
                            {
                                var columnIndex = 2;
                                foreach (var weightRange in weightRangeList)
                                {
                                    columnIndex += 1;
                                    if (price.MinWeight == weightRange.Min && price.MaxWeight == weightRange.Max)
                                    {
                                        worksheet.Cells[rowIndex, columnIndex].Value = price.Value;
                                        worksheet.Cells[rowIndex, columnIndex].Style.Font.Name = "Times New Roman";
                                        worksheet.Cells[rowIndex, columnIndex].Style.Font.Size = 11;
                                        worksheet.Cells[rowIndex, columnIndex].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                        worksheet.Cells[rowIndex, columnIndex].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                                    }
                                }
                            }
                            rowIndex += 1;
                        }
                        excel.Save();
                        // Url is set only after Save succeeds. On an exception the catch returns
                        // ERROR with the message and leaves Url unset.
                        result.Url = filePath;
                    }
                }
                catch (Exception ex)
                {
                    result.Result = Result.ERROR;
                    result.Message = ex.Message;
                }

            }
            return result;
        }

        /// <summary>
        /// Dựng bản đồ Id lựa chọn trục: nguồn → đích, khớp theo nhãn. Trả chuỗi lỗi nếu trục/lựa
        /// chọn không chiếu được sang phía đích (lệch thuộc tính hoặc thiếu lựa chọn) — thà thất bại
        /// rõ ràng chứ không sao chép âm thầm sai trục.
        /// </summary>
        private async Task<(Dictionary<int, int>? Map, string? Error)> BuildAxisOptionMap(int sourceCategoryId, int targetCategoryId, List<Price> sourceRows, List<string> warnings)
        {
            // Only active configs of the two categories are read, with their attributes and
            // options, so an inactive config counts as missing and its side has no axis.
            var configs = await _goodsCategoryConfigRepository.Query()
                .Include(c => c.Category)
                .Include(c => c.Attributes).ThenInclude(a => a.Options)
                .Where(c => c.CategoryId == sourceCategoryId || c.CategoryId == targetCategoryId)
                .Where(c => c.IsActive)
                .ToListAsync();
            var srcConfig = configs.FirstOrDefault(c => c.CategoryId == sourceCategoryId);
            var tgtConfig = configs.FirstOrDefault(c => c.CategoryId == targetCategoryId);
            // An AccountingItem-priced side has no Attributes → axis null; treat as "no axis".
            var srcAxis = AxisOf(srcConfig);
            var tgtAxis = AxisOf(tgtConfig);
            // Exactly one side has an axis, which means one table is split into axis columns and
            // the other is not, so the copy is refused.
            if ((srcAxis == null) != (tgtAxis == null))
            {
                return (null, $"Không thể sao chép: \"{srcConfig?.Category?.Name ?? $"Id {sourceCategoryId}"}\" và \"{tgtConfig?.Category?.Name ?? $"Id {targetCategoryId}"}\" không cùng thuộc tính trục giá " +
                              "(một loại chia cột theo trục, loại kia không).");
            }
            // Neither side has an axis: a null map tells CopyPriceList to keep OptionId unchanged,
            // but only when no source row carries an option.
            if (srcAxis == null)
            {
                if (sourceRows.Any(r => r.OptionId.HasValue))
                {
                    return (null, $"Dòng giá của \"{srcConfig?.Category?.Name ?? $"Id {sourceCategoryId}"}\" đang mang lựa chọn trục nhưng loại hàng không còn thuộc tính trục — dữ liệu lệch, cần dọn trước khi sao chép.");
                }
                return (null, null);
            }
            // Both axes are non-null past this point. Axis names are compared after trimming and
            // ignoring case, so "Size " and "size" count as the same axis.
            if (!string.Equals(srcAxis!.Name?.Trim(), tgtAxis!.Name?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return (null, $"Không thể sao chép: hai loại hàng không cùng thuộc tính trục " +
                              $"(\"{srcAxis.Name}\" của \"{srcConfig?.Category?.Name ?? $"Id {sourceCategoryId}"}\" so với \"{tgtAxis.Name}\" của \"{tgtConfig?.Category?.Name ?? $"Id {targetCategoryId}"}\").");
            }
            // Deleted target options are left out, so a label that exists only on a deleted option
            // counts as missing.
            var tgtOptions = (tgtAxis.Options ?? new List<GoodsAttributeOption>()).Where(o => !o.IsDeleted).ToList();
            // Labels that clash after trimming and case folding would make the label map
            // ambiguous. Rejecting them here also keeps the ToDictionary below from throwing on a
            // duplicate key.
            var tgtByLabel = tgtOptions
                .GroupBy(o => (o.Label ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => $"\"{g.First().Label}\"").ToList();
            if (tgtByLabel.Any())
            {
                return (null, $"Trục của \"{tgtConfig?.Category?.Name ?? $"Id {targetCategoryId}"}\" có lựa chọn trùng nhãn ({string.Join(", ", tgtByLabel)}) — " +
                              "không xác định được ánh xạ, cần dọn cấu hình trước.");
            }
            var tgtByName = tgtOptions.ToDictionary(o => (o.Label ?? "").Trim(), o => o.Id, StringComparer.OrdinalIgnoreCase);

            var srcOptions = (srcAxis.Options ?? new List<GoodsAttributeOption>()).Where(o => !o.IsDeleted).ToList();
            var map = new Dictionary<int, int>();
            // Matching is by trimmed, case-insensitive label. With source options 10 "Small" and
            // 11 "Large" and target options 20 "small " and 21 "Large", the map becomes 10→20 and
            // 11→21. Source options with no match are left out of the map.
            foreach (var opt in srcOptions)
            {
                if (tgtByName.TryGetValue((opt.Label ?? "").Trim(), out var tgtOptionId))
                {
                    map[opt.Id] = tgtOptionId;
                }
            }
            // An unmatched source option is an error only if some source row uses it. The message
            // names it by label, or by "Id n" when the option is deleted or not on the source
            // axis.
            var srcOptById = srcOptions.ToDictionary(o => o.Id);
            var missing = sourceRows
                .Where(r => r.OptionId.HasValue)
                .Select(r => r.OptionId!.Value)
                .Distinct()
                .Where(id => !map.ContainsKey(id))
                .Select(id => srcOptById.TryGetValue(id, out var o) ? $"\"{o.Label}\"" : $"Id {id}")
                .ToList();
            if (missing.Any())
            {
                return (null, $"Trục của \"{tgtConfig?.Category?.Name ?? $"Id {targetCategoryId}"}\" thiếu lựa chọn tương ứng: {string.Join(", ", missing)}. " +
                              "Bổ sung lựa chọn cho loại hàng đích rồi sao chép lại.");
            }
            // Both configs are non-null here because AxisOf returns null for a null config. A
            // pricing-mode mismatch only adds a warning; the copy still goes ahead.
            if (srcConfig!.PricingMode != tgtConfig!.PricingMode)
            {
                warnings.Add($"Hai loại hàng áp giá khác kiểu ({srcConfig.PricingMode} so với {tgtConfig.PricingMode}) — " +
                             "kiểm tra lại cước sau khi sao chép.");
            }
            // On success every OptionId used by a source row is a key of the map, and
            // CopyPriceList relies on that when it reads the map with the indexer.
            return (map, null);
        }

        /// <summary>
        /// Of the non-deleted attributes flagged as price axis that are of type Option, the one
        /// with the smallest Id is the axis; the result is null when the config or its Attributes
        /// is null.
        /// </summary>
        private static GoodsCategoryAttribute? AxisOf(GoodsCategoryConfig? config)
        {
            if (config == null)
            {
                return null;
            }
            return config.Attributes
                ?.Where(a => !a.IsDeleted && a.IsPriceAxis && a.AttributeType == GoodsAttributeType.Option)
                .OrderBy(a => a.Id)
                .FirstOrDefault();
        }

        /// <summary>Định danh của một dòng giá: tuyến ⟂ lựa chọn trục ⟂ khoảng kg.</summary>
        private static (int, int?, int, int) KeyOf(Price p) => (p.RouteId, p.OptionId, p.MinWeight, p.MaxWeight);

        /// <summary>
        /// Copies every row of the source scope into the target scope. A row whose key already
        /// exists in the target is overwritten or skipped according to OverwriteExisting, and any
        /// other row is inserted. Target rows that have no source counterpart are left untouched.
        /// Counts of created, overwritten and skipped rows are returned.
        /// </summary>
        public async Task<CopyPriceListResult> CopyPriceList(CopyPriceListModel model)
        {
            var result = new CopyPriceListResult();
            // A general table is keyed by route and weight range while a category table is keyed
            // by route and axis option, so both sides must be general or both must be category
            // tables.
            var sourceIsGeneral = model.SourceGoodsCategoryId == null;
            if (sourceIsGeneral != (model.TargetGoodsCategoryId == null))
            {
                result.Result = Result.ERROR;
                result.Message = "Không thể sao chép giữa bảng giá chung và bảng giá theo loại hàng — hai bảng khác hình dạng (tuyến × khoảng trọng lượng so với tuyến × lựa chọn trục).";
                return result;
            }
            // Each side resolves 0 to the default customer on its own, so copying from the default
            // customer to a named one works by passing 0 as the source.
            var sourceCustomerId = await ResolveScopeCustomerId(model.SourceCustomerId);
            var targetCustomerId = await ResolveScopeCustomerId(model.TargetCustomerId);
            if (sourceCustomerId == 0)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy khách hàng nguồn (hoặc chưa khai khách mặc định).";
                return result;
            }
            if (targetCustomerId == 0)
            {
                result.Result = Result.ERROR;
                result.Message = "Không tìm thấy khách hàng đích (hoặc chưa khai khách mặc định).";
                return result;
            }
            // Compared after resolution, so customer 0 and the default customer's own Id count as
            // the same scope.
            if (sourceCustomerId == targetCustomerId && model.SourceGoodsCategoryId == model.TargetGoodsCategoryId)
            {
                result.Result = Result.ERROR;
                result.Message = "Phạm vi nguồn và đích trùng nhau.";
                return result;
            }

            try
            {
                // An empty source is reported as ERROR instead of a copy with zero counts.
                var sourceRows = await _priceRepository.Query()
                    .Where(PriceListScope.Of(sourceCustomerId, model.SourceGoodsCategoryId, model.PriceType))
                    .ToListAsync();
                if (!sourceRows.Any())
                {
                    result.Result = Result.ERROR;
                    result.Message = "Phạm vi nguồn không có dòng giá nào.";
                    return result;
                }

                // Khác loại hàng thì khớp trục giá: hai bên phải cùng thuộc tính trục, lựa chọn khớp
                // theo nhãn; lệch thì thất bại rõ lý do.
                Dictionary<int, int>? optionMap = null;
                // Same category, or general tables on both sides, leaves optionMap null and keeps
                // each row's OptionId as it is.
                if (!sourceIsGeneral && model.SourceGoodsCategoryId != model.TargetGoodsCategoryId)
                {
                    (optionMap, var axisError) = await BuildAxisOptionMap(
                        model.SourceGoodsCategoryId!.Value,
                        model.TargetGoodsCategoryId!.Value,
                        sourceRows, result.Warnings);
                    if (axisError != null)
                    {
                        result.Result = Result.ERROR;
                        result.Message = axisError;
                        return result;
                    }
                }
                // Both duplicate checks report the route Ids of the clashing keys. They also let
                // ToDictionary below build the key lookup without hitting a duplicate key.
                var targetRows = await _priceRepository.Query()
                    .Where(PriceListScope.Of(targetCustomerId, model.TargetGoodsCategoryId, model.PriceType))
                    .ToListAsync();
                // Ô giá trùng định danh ở đích hoặc nguồn thì dừng trước khi ghi.
                var targetDupes = targetRows
                    .GroupBy(KeyOf).Where(g => g.Count() > 1)
                    .Select(g => g.Key.Item1).Distinct().ToList();
                if (targetDupes.Any())
                {
                    result.Result = Result.ERROR;
                    result.Message = "Phạm vi đích có ô giá trùng định danh (tuyến " + string.Join(", ", targetDupes) +
                                     ") — cần dọn dữ liệu trước khi sao chép.";
                    return result;
                }
                var sourceDupes = sourceRows
                    .GroupBy(KeyOf).Where(g => g.Count() > 1)
                    .Select(g => g.Key.Item1).Distinct().ToList();
                if (sourceDupes.Any())
                {
                    result.Result = Result.ERROR;
                    result.Message = "Phạm vi nguồn có ô giá trùng định danh (tuyến " + string.Join(", ", sourceDupes) +
                                     ") — cần dọn dữ liệu trước khi sao chép.";
                    return result;
                }
                var targetByKey = targetRows.ToDictionary(KeyOf);
                // One timestamp is shared by every row written in this call.
                var now = DateTimeHelper.CurrentTime();
                // `optionMap == null`: cùng loại hàng, bảng giá chung hoặc cả hai loại hàng không có trục — giữ nguyên OptionId.
                var newRows = new List<Price>();
                var toUpdate = new List<Price>();
                foreach (var src in sourceRows)
                {
                    // The indexer cannot miss, because BuildAxisOptionMap returned an error for
                    // any source OptionId that has no mapping.
                    int? targetOptionId = optionMap == null
                        ? src.OptionId
                        : (src.OptionId.HasValue ? optionMap[src.OptionId.Value] : null);
                    // Rounds to whole units with Math.Round's default half-to-even rule: 100000 at
                    // 5% gives 105000, and 12345 at 10% gives 13579.5, which rounds to 13580. A
                    // negative percentage lowers the prices.
                    var adjusted = model.AdjustPercent.HasValue
                        ? Math.Round(src.Value * (1 + model.AdjustPercent.Value / 100m), 0)
                        : src.Value;
                    // The key is built with the mapped option, so a source row is matched against
                    // the target row that sits in the same route, option and weight cell.
                    var targetKey = (src.RouteId, targetOptionId, src.MinWeight, src.MaxWeight);
                    if (targetByKey.TryGetValue(targetKey, out var existing))
                    {
                        // When OverwriteExisting is false the existing target row is left as it is
                        // and counted as skipped.
                        if (model.OverwriteExisting)
                        {
                            existing.Value = adjusted;
                            existing.UpdatedBy = model.UpdatedBy;
                            existing.UpdatedByUserName = model.UpdatedByUserName;
                            existing.UpdatedTime = now;
                            toUpdate.Add(existing);
                            result.OverwrittenCount++;
                        }
                        else
                        {
                            result.SkippedCount++;
                        }
                    }
                    else
                    {
                        newRows.Add(new Price
                        {
                            Name = src.Name ?? "",
                            RouteId = src.RouteId,
                            MinWeight = src.MinWeight,
                            MaxWeight = src.MaxWeight,
                            CustomerId = targetCustomerId,
                            GoodsCategoryId = model.TargetGoodsCategoryId,
                            OptionId = targetOptionId,
                            PriceType = model.PriceType,
                            Value = adjusted,
                            StepWeight = src.StepWeight,
                            DisplayOrder = src.DisplayOrder,
                            CreatedBy = model.UpdatedBy,
                            CreatedByUserName = model.UpdatedByUserName,
                            UpdatedBy = model.UpdatedBy,
                            UpdatedByUserName = model.UpdatedByUserName,
                            CreatedTime = now,
                            UpdatedTime = now
                        });
                        result.CreatedCount++;
                    }
                }
                // Inserts run before updates. Nothing is written until every check above has
                // passed, so a refused copy leaves the target unchanged.
                if (newRows.Any())
                {
                    await _priceRepository.InsertAsync(newRows);
                }
                if (toUpdate.Any())
                {
                    await _priceRepository.UpdateAsync(toUpdate);
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.EXCEPTION;
                result.Message = ex.Message;
            }
            return result;
        }
    }
}

/*
 * Exports the orders matching a search to an Excel file and reports where the file was saved.
 * ExportOrdersAsync validates the model, then runs the shared Search with paging widened so one
 * page holds every match. If asked, it adds each order's time track, read straight from the order
 * table. It builds the workbook with CreateOrderExcelPackageAsync and hands it to the Excel file
 * service under the "orders" category. An exception becomes a Result.Error result instead of
 * propagating, and the result records when the run started and ended.
 */
#region using

using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Transactions;
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.Extensions;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using OfficeOpenXml;

#endregion

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public partial class OrderService : IOrderService
    {
        public async Task<OrderExcelExportResult> ExportOrdersAsync(
            OrderExcelExportModel model)
        {

            var ret = new OrderExcelExportResult { ProcessStartTime = DateTimeOffset.Now };

            try
            {
                // Validate model
                var validationErrors = model.Validate();
                if (validationErrors.Any())
                {
                    ret.Result = Result.InvalidModel;
                    ret.Message = string.Join("; ", validationErrors);
                    // This returns before ProcessEndTime is set, so a result for an invalid model
                    // carries only its start time.
                    return ret;
                }

                // Lấy danh sách orders
                var searchParam = model.SearchParam;
                // Nếu Pagination null thì không gán mới (export lấy ALL)
                if (searchParam.Pagination != null)
                {
                    // Page index 1 with a page size of int.MaxValue makes Search return every
                    // match. A null Pagination is left as it is.
                    searchParam.Pagination = new Pagination { PageIndex = 1, PageSize = int.MaxValue };
                }

                var searchResult = await Search(searchParam, model.UpdatedBy);
                var orders = searchResult.Items.ToList();

                // Load TimeTrack for export (only if requested)
                if (model.IncludeTimeTrack && orders.Any())
                {
                    var orderIds = orders.Select(o => o.Id).ToList();
                    // One query fetches the time track of every listed order. An order with no row
                    // here keeps the TimeTrack that Search gave it.
                    var trackData = await _orderRepository.Query()
                        .Where(o => orderIds.Contains(o.Id))
                        .Select(o => new { o.Id, o.OrderTimeTrack })
                        .ToListAsync();

                    var trackLookup = trackData.ToDictionary(t => t.Id, t => t.OrderTimeTrack);

                    foreach (var order in orders)
                    {
                        if (trackLookup.ContainsKey(order.Id))
                        {
                            order.TimeTrack = trackLookup[order.Id];
                        }
                    }
                }

                // Tạo Excel package
                var excelPackage = await CreateOrderExcelPackageAsync(orders, model);

                // Lưu file
                var fileName = string.IsNullOrEmpty(model.FileName) ? "DanhSachDonHang" : model.FileName;
                var fileResult = await _excelFileService.SaveExcelFileAsync(
                    excelPackage,
                    fileName,
                    "orders",
                    model.FolderPath
                );

                // On success, TotalRecords is the number of orders passed to the workbook. On
                // failure, the file service's result code and message are passed through
                // unchanged.
                if (fileResult.Result == Result.Ok)
                {
                    ret.FilePath = fileResult.FilePath;
                    ret.FileName = fileResult.SavedFileName;
                    ret.DownloadUrl = fileResult.FileUrl;
                    ret.FileSize = fileResult.FileSize;
                    ret.TotalRecords = orders.Count;
                    ret.Result = Result.Ok;
                    ret.Message = "Xuất file Excel thành công";
                }
                else
                {
                    ret.Result = fileResult.Result;
                    ret.Message = fileResult.Message;
                }
            }
            catch (Exception ex)
            {
                // The exception text is appended to the user message, and ProcessEndTime below is
                // still set on this path.
                ret.Result = Result.Error;
                ret.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            ret.ProcessEndTime = DateTimeOffset.Now;
            return ret;
        }
    }
}

/*
 * Exports a chosen set of orders into a one-sheet Excel workbook on disk and reports what was
 * written. ExportOrdersToExcelAsync works out the file name and folder, rejects names that leave
 * the folder, and creates the folder. It then hands off to the by-id or by-code export. Both of
 * those load orders with their customer, finance, operations, time-track, address and package data
 * and pass them to ProcessOrdersAndCreateExcel. That method flattens each order into an export
 * item, writes the workbook and lists requested keys that matched no order. The workbook is built
 * in a fixed order: header row, then data rows with sale names looked up through the user service,
 * then styles and column widths tied to the same 38 column positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Holds no per-export state: everything an export needs travels through parameters and locals,
    /// and the fields are only the injected dependencies.
    /// </summary>
    public class ExportOrderService : IExportOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderAddress> _orderAddressRepository;
        private readonly IRepository<OrderPackage> _orderPackageRepository;
        /// <summary>
        /// Turns SaleId values into display names when the data rows are filled.
        /// </summary>
        private readonly IUserService _userService;

        public ExportOrderService(
            IRepository<Order> orderRepository,
            IRepository<OrderAddress> orderAddressRepository,
            IRepository<OrderPackage> orderPackageRepository,
            IUserService userService)
        {
            _orderRepository = orderRepository;
            _orderAddressRepository = orderAddressRepository;
            _orderPackageRepository = orderPackageRepository;
            _userService = userService;
        }

        public async Task<ExportOrderResult> ExportOrdersToExcelAsync(ExportOrderModel model)
        {
            var result = new ExportOrderResult();

            try
            {
                // Without a name, the default is stamped with local time as year-month-day then
                // hour-minute-second, so exports made in different seconds get different files.
                // The .xlsx extension is added later, so callers pass the name without it.
                var fileName = string.IsNullOrEmpty(model.FileName) 
                    ? $"DanhSachDonHang_{DateTime.Now:yyyyMMdd_HHmmss}"
                    : model.FileName;

                // The default target is wwwroot/exports under the process's current directory,
                // while a folder supplied by the caller is used as given.
                var folderPath = string.IsNullOrEmpty(model.FolderPath) 
                    ? Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports") 
                    : model.FolderPath;

                var filePath = Path.Combine(folderPath, $"{fileName}.xlsx");

                // Rejects a file name that climbs out of the folder, such as one containing ../
                // segments. Only the file is checked against the folder, not the folder itself.
                if (!IsInsideFolder(folderPath, filePath))
                {
                    result.Result = Result.Failed;
                    result.Message = "Tên file không hợp lệ";
                    return result;
                }

                // Tạo thư mục nếu chưa tồn tại
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // Xuất theo OrderId
                if (model.OrderIds != null && model.OrderIds.Any())
                {
                    // Ids win when both lists are given, and codes are used only when OrderIds is
                    // null or empty.
                    result = await ExportOrdersByIdsAsync(model.OrderIds, filePath);
                }
                // Xuất theo OrderCode
                else if (model.OrderCodes != null && model.OrderCodes.Any())
                {
                    result = await ExportOrdersByCodesAsync(model.OrderCodes, filePath);
                }
                else
                {
                    // An empty request is rejected before any query runs, though the folder may
                    // already have been created by this point.
                    result.Result = Result.Failed;
                    result.Message = "Vui lòng cung cấp danh sách OrderId hoặc OrderCode";
                    return result;
                }

                // These are set on whatever result the chosen export returned, including one
                // marked Exception, so the caller learns the intended file location whenever an
                // export was attempted.
                result.FileName = $"{fileName}.xlsx";
                result.FilePath = filePath;
            }
            catch (Exception ex)
            {
                // Catches failures in path handling and folder creation. Errors inside the two
                // export paths are already turned into results by those methods.
                result.Result = Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Both paths are made absolute, which collapses . and .. segments. The folder gets a
        /// trailing separator so that a sibling such as exports2 cannot pass as a prefix of
        /// exports. For example, folder /app/exports with file name ../x gives /app/x.xlsx, which
        /// does not start with /app/exports/, so this returns false. The comparison is ordinal and
        /// therefore case-sensitive.
        /// </summary>
        private static bool IsInsideFolder(string folderPath, string filePath)
        {
            var basePath = Path.GetFullPath(folderPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Expects the folder of filePath to exist, as ExportOrdersToExcelAsync ensures before
        /// calling here. Ids are passed on as strings because ProcessOrdersAndCreateExcel compares
        /// found and requested keys as strings, and byId tells it to use each order's Id rather
        /// than its Code.
        /// </summary>
        public async Task<ExportOrderResult> ExportOrdersByIdsAsync(List<int> orderIds, string filePath)
        {
            var result = new ExportOrderResult();

            try
            {
                // Lấy orders với related data
                var orders = await _orderRepository.Query()
                    .Where(o => orderIds.Contains(o.Id))
                    .Include(o => o.Customer)
                    .Include(o => o.OrderFin)
                    .Include(o => o.OrderOps)
                    .Include(o => o.OrderTimeTrack)
                    .Include(o => o.Addresses)
                    .Include(o => o.Packages)
                    .ToListAsync();

                // Example: requesting 5 and 7 when only order 5 exists gives TotalOrders 1,
                // NotFoundOrders 1 and NotFoundOrderCodes ["7"].
                result = await ProcessOrdersAndCreateExcel(orders, orderIds.Select(id => id.ToString()).ToList(), filePath, byId: true);
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Same flow as the id export, but it matches on Code and leaves byId false, so requested
        /// codes are compared with each order's Code. A missing code listed twice appears twice in
        /// NotFoundOrderCodes.
        /// </summary>
        public async Task<ExportOrderResult> ExportOrdersByCodesAsync(List<string> orderCodes, string filePath)
        {
            var result = new ExportOrderResult();

            try
            {
                // Lấy orders với related data
                var orders = await _orderRepository.Query()
                    .Where(o => orderCodes.Contains(o.Code))
                    .Include(o => o.Customer)
                    .Include(o => o.OrderFin)
                    .Include(o => o.OrderOps)
                    .Include(o => o.OrderTimeTrack)
                    .Include(o => o.Addresses)
                    .Include(o => o.Packages)
                    .ToListAsync();

                result = await ProcessOrdersAndCreateExcel(orders, orderCodes, filePath);
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Builds one export item per loaded order in the order the query returned them, writes the
        /// workbook, then works out which requested keys matched nothing. Result.Success is set
        /// whenever these steps finish, even when no order was found and the sheet holds only the
        /// header row.
        /// </summary>
        private async Task<ExportOrderResult> ProcessOrdersAndCreateExcel(List<Order> orders, List<string> requestedItems, string filePath, bool byId = false)
        {
            var result = new ExportOrderResult();
            var exportItems = new List<TransferPaymentBillExportOrderItem>();

            // Map DTO
            foreach (var order in orders)
            {
                // MapTo fills what it can from the order. Sender, receiver and package totals are
                // then set here from the included collections.
                var item = order.MapTo<Order, TransferPaymentBillExportOrderItem>();

                // Only the first PICKUP and the first DELIVERY address are used. If either is
                // absent, those sender or receiver fields keep whatever MapTo put there.
                var senderAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.PICKUP);
                var receiverAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.DELIVERY);

                if (senderAddress != null)
                {
                    item.SenderName = senderAddress.Name ?? "";
                    item.SenderAddress = senderAddress.Address1 ?? "";
                    item.SenderPhone = senderAddress.PhoneNumber1 ?? "";
                }

                if (receiverAddress != null)
                {
                    item.ReceiverName = receiverAddress.Name ?? "";
                    item.ReceiverAddress = receiverAddress.Address1 ?? "";
                    item.ReceiverPhone = receiverAddress.PhoneNumber1 ?? "";
                }

                // Tính tổng số kiện và trọng lượng
                if (order.Packages != null && order.Packages.Any())
                {
                    // Orders without packages keep the mapped totals. Example: packages named A,
                    // empty and B weighing 1.5, 1 and 2 give TotalPackages 3, TotalWeight 4.5 and
                    // PackageContent "A; B", because empty names are skipped in the join.
                    item.TotalPackages = order.Packages.Count();
                    item.TotalWeight = order.Packages.Sum(p => p.Weight);
                    item.PackageContent = string.Join("; ", order.Packages.Select(p => p.Name).Where(c => !string.IsNullOrEmpty(c)));
                }

                exportItems.Add(item);
            }

            // Tạo file Excel
            await CreateExcelFile(exportItems, filePath);

            // Kiểm tra orders không tìm thấy (by id when the export was asked by ids)
            var foundOrderCodes = orders.Select(o => byId ? o.Id.ToString() : o.Code).ToList();
            // Each requested key is checked with an exact string match against the keys of the
            // loaded orders.
            var notFoundItems = requestedItems.Where(item => !foundOrderCodes.Contains(item)).ToList();

            result.Result = Result.Success;
            result.Message = "Xuất file Excel thành công";
            result.FilePath = filePath;
            result.TotalOrders = orders.Count;
            result.NotFoundOrders = notFoundItems.Count;
            result.NotFoundOrderCodes = notFoundItems;

            // Lấy file size
            if (File.Exists(filePath))
            {
                // The size is read after the package has been saved and disposed, so it reflects
                // the written workbook.
                var fileInfo = new FileInfo(filePath);
                result.FileSize = fileInfo.Length;
            }

            return result;
        }

        /// <summary>
        /// Any existing file at the path is deleted first so the package starts from an empty
        /// workbook instead of opening the old one, where adding a sheet with the same name would
        /// fail. Header, data and formatting run in this order inside one package because
        /// auto-fitting needs the data already written.
        /// </summary>
        private async Task CreateExcelFile(List<TransferPaymentBillExportOrderItem> exportItems, string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            using (var package = new ExcelPackage(fileInfo))
            {
                var worksheet = package.Workbook.Worksheets.Add("Danh sách đơn hàng");

                // Định nghĩa headers
                SetupExcelHeaders(worksheet);

                // Điền dữ liệu
                await FillExcelData(worksheet, exportItems);

                // Định dạng
                FormatExcelWorksheet(worksheet, exportItems.Count);

                // Lưu file
                await package.SaveAsync();
            }
        }

        /// <summary>
        /// Writes 38 captions into row 1. Their positions must match the column numbers used by
        /// FillExcelData and FormatExcelWorksheet.
        /// </summary>
        private void SetupExcelHeaders(ExcelWorksheet worksheet)
        {
            var headers = new[]
            {
                "STT", "Mã đơn hàng", "Mã đối tác", "Khách hàng", "Sale", "Người gửi", "Địa chỉ gửi", "SĐT gửi",
                "Người nhận", "Địa chỉ nhận", "SĐT nhận", "Trạng thái", "Trạng thái vật lý",
                "Nội dung hàng", "Số kiện", "Khối lượng (kg)", "KL tính cước (kg)", "Cước phí", "Phí COD", 
                "Phí lấy hàng", "Phí giao hàng", "Giảm giá", "Tổng cước", "Loại thanh toán", 
                "Số tiền COD", "COD bao gồm cước", "Trạng thái COD", "TransferFee", "Trạng thái TF",
                "Cước nguồn", "Trạng thái CN", "Cước đích", "Trạng thái CĐ", "Số tiền đối soát",
                "Thời gian tạo", "Thời gian lấy hàng", "Thời gian giao hàng", "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }

            // Style cho header
            using (var headerRange = worksheet.Cells[1, 1, 1, headers.Length])
            {
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Font.Name = "Times New Roman";
                headerRange.Style.Font.Size = 11;
                headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
                headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                headerRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                headerRange.Style.Border.BorderAround(ExcelBorderStyle.Thin);
            }
        }

        /// <summary>
        /// Looks up all sale names in one call before writing anything, then writes one row per
        /// item starting at row 2 under the header, with a running number from 1 in column 1.
        /// </summary>
        private async Task FillExcelData(ExcelWorksheet worksheet, List<TransferPaymentBillExportOrderItem> exportItems)
        {
            // Lấy danh sách user IDs từ exportItems
            var userIds = exportItems.Where(x => x.SaleId > 0).Select(x => x.SaleId).Distinct().ToList();
            var userNames = new Dictionary<int, string>();

            if (userIds.Any())
            {
                // Sử dụng phương thức GetByListIdAsync từ IUserService
                var users = await _userService.GetByListIdAsync(userIds);
                // A user without a FullName is shown by UserName instead.
                userNames = users.ToDictionary(s => s.Id, s => s.FullName ?? s.UserName);
            }

            int row = 2;
            int stt = 1;

            foreach (var item in exportItems)
            {
                // A sale id the service did not return, or one filtered out above, leaves the Sale
                // cell empty.
                var saleName = userNames.ContainsKey(item.SaleId) ? userNames[item.SaleId] : "";

                worksheet.Cells[row, 1].Value = stt;
                worksheet.Cells[row, 2].Value = item.OrderCode;
                worksheet.Cells[row, 3].Value = item.PartnerCode;
                worksheet.Cells[row, 4].Value = item.CustomerName;
                worksheet.Cells[row, 5].Value = saleName;
                worksheet.Cells[row, 6].Value = item.SenderName;
                worksheet.Cells[row, 7].Value = item.SenderAddress;
                worksheet.Cells[row, 8].Value = item.SenderPhone;
                worksheet.Cells[row, 9].Value = item.ReceiverName;
                worksheet.Cells[row, 10].Value = item.ReceiverAddress;
                worksheet.Cells[row, 11].Value = item.ReceiverPhone;
                worksheet.Cells[row, 12].Value = item.OrderStatus;
                worksheet.Cells[row, 13].Value = item.OrderPhysicalStatus;
                worksheet.Cells[row, 14].Value = item.PackageContent;
                worksheet.Cells[row, 15].Value = item.TotalPackages;
                worksheet.Cells[row, 16].Value = item.TotalWeightKg;
                worksheet.Cells[row, 17].Value = item.ChargeWeightKg;
                worksheet.Cells[row, 18].Value = item.Fee;
                worksheet.Cells[row, 19].Value = item.CodFee;
                worksheet.Cells[row, 20].Value = item.PickupSubFee;
                worksheet.Cells[row, 21].Value = item.DeliverySubFee;
                worksheet.Cells[row, 22].Value = item.Discount;
                worksheet.Cells[row, 23].Value = item.TotalFee;
                worksheet.Cells[row, 24].Value = item.PayFeeType;
                worksheet.Cells[row, 25].Value = item.CollectAmount;
                // The flag is written as Vietnamese yes/no text rather than a spreadsheet boolean.
                worksheet.Cells[row, 26].Value = item.CodIncludeFee ? "Có" : "Không";
                worksheet.Cells[row, 27].Value = item.CodStage;
                worksheet.Cells[row, 28].Value = item.TransferFeeAmount;
                worksheet.Cells[row, 29].Value = item.TransferFeeStage;
                worksheet.Cells[row, 30].Value = item.SourceFee;
                worksheet.Cells[row, 31].Value = item.SourceFeeStage;
                worksheet.Cells[row, 32].Value = item.DestFee;
                worksheet.Cells[row, 33].Value = item.DestFeeStage;
                worksheet.Cells[row, 34].Value = item.ReconciliationAmount;
                worksheet.Cells[row, 35].Value = item.OrderCreatedTimeFormatted;
                worksheet.Cells[row, 36].Value = item.PickupTimeFormatted;
                worksheet.Cells[row, 37].Value = item.DeliveryTimeFormatted;
                worksheet.Cells[row, 38].Value = item.Note;

                row++;
                stt++;
            }
        }

        /// <summary>
        /// dataRowCount is the number of items, so the last data row is that count plus one. For 3
        /// items, rows 2 to 4 are styled, and the data block also gets only an outer outline.
        /// </summary>
        private void FormatExcelWorksheet(ExcelWorksheet worksheet, int dataRowCount)
        {
            // Set borders cho toàn bộ data
            var lastRow = dataRowCount + 1;
            // Fixed to the 38 columns written by SetupExcelHeaders and FillExcelData, so adding a
            // column means updating all three places.
            var lastCol = 38; // Tổng số cột

            using (var dataRange = worksheet.Cells[2, 1, lastRow, lastCol])
            {
                dataRange.Style.Font.Name = "Times New Roman";
                dataRange.Style.Font.Size = 10;
                dataRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                dataRange.Style.Border.BorderAround(ExcelBorderStyle.Thin);
            }

            // Format cột tiền tệ (từ cột 18 đến 23, cột 25, 28, 30, 32, 34)
            var moneyColumns = new[] { 18, 19, 20, 21, 22, 23, 25, 28, 30, 32, 34 };
            // These are the fee, COD fee, pickup, delivery, discount, total, collect, transfer,
            // source, destination and reconciliation amounts. They are shown as whole numbers with
            // thousands separators, so 1234567.4 displays as 1,234,567.
            foreach (var col in moneyColumns)
            {
                using (var moneyRange = worksheet.Cells[2, col, lastRow, col])
                {
                    // Loại bỏ dấu phẩy, chỉ hiển thị số nguyên (tiền tệ VND)
                    moneyRange.Style.Numberformat.Format = "#,##0";
                    moneyRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                }
            }

            // Format cột số (cân nặng)
            var weightColumns = new[] { 16, 17 };
            foreach (var col in weightColumns)
            {
                using (var weightRange = worksheet.Cells[2, col, lastRow, col])
                {
                    // Weight and charge weight keep two decimals, so 2.5 shows as 2.50.
                    weightRange.Style.Numberformat.Format = "#,##0.00";
                    weightRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
                }
            }

            // Auto-fit các cột
            worksheet.Cells.AutoFitColumns();

            // Set column width cho một số cột cụ thể
            worksheet.Column(2).Width = 15;  // Mã đơn hàng
            // These fixed widths, with column 2 above, come after auto-fit so they replace its
            // result for the code, both addresses and package content. Set earlier, they would be
            // overwritten by the auto-fit.
            worksheet.Column(7).Width = 30;  // Địa chỉ gửi
            worksheet.Column(10).Width = 30; // Địa chỉ nhận
            worksheet.Column(14).Width = 25; // Nội dung hàng
        }
    }
}

/*
 * Builds Excel workbooks of reconciliation records with EPPlus and hands them to a file service to
 * be saved. Each public export first validates the model and loads reconciliations through the
 * repository, with the customer and each order's addresses, packages and finance record loaded
 * eagerly. It then lays out a worksheet, saves it, and copies the save outcome into a result
 * object that is stamped with start and end times. The list export writes one flat row per
 * reconciliation under a twelve-column header. The detail export fills a fixed-position form: a
 * header band in row 1, totals in rows 2–4, a section title in row 5, column headers in row 6 and
 * one row per order from row 7.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Both exports follow the same flow of validate, load, build, save, then map the save result.
    /// They differ only in the query and the sheet layout.
    /// </summary>
    public class ReconciliationExcelService : IReconciliationExcelService
    {
        private readonly IRepository<Reconciliation> _reconciliationRepository;
        private readonly IRepository<ReconciliationOrder> _reconciliationOrderRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Crm.Customer> _customerRepository;
        private readonly IRepository<Lada.Framework.Data.Domains.Orders.Order> _orderRepository;
        /// <summary>
        /// Saves the finished package. Its result supplies the path, stored name, URL and size
        /// reported to the caller.
        /// </summary>
        private readonly IExcelFileService _excelFileService;

        public ReconciliationExcelService(
            IRepository<Reconciliation> reconciliationRepository,
            IRepository<ReconciliationOrder> reconciliationOrderRepository,
            IRepository<Lada.Framework.Data.Domains.Crm.Customer> customerRepository,
            IRepository<Lada.Framework.Data.Domains.Orders.Order> orderRepository,
            IExcelFileService excelFileService)
        {
            _reconciliationRepository = reconciliationRepository;
            _reconciliationOrderRepository = reconciliationOrderRepository;
            _customerRepository = customerRepository;
            _orderRepository = orderRepository;
            _excelFileService = excelFileService;
        }

        /// <summary>
        /// Exports every reconciliation that matches the model's optional filters into a single
        /// sheet. An empty match still produces a file with only the header row.
        /// </summary>
        public async Task<ReconciliationExcelExportResult> ExportReconciliationsAsync(ReconciliationExcelExportModel model)
        {
            var result = new ReconciliationExcelExportResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            // Any exception from loading, building or saving becomes Result.Error with the
            // exception text appended. Failures reported by the file service itself keep that
            // service's own code and message.
            try
            {
                // Validate returns a sequence of messages, which are joined with "; ". For
                // example, errors "A" and "B" become "A; B".
                var validationErrors = model.Validate();
                if (validationErrors.Any())
                {
                    result.Result = Result.InvalidData;
                    result.Message = string.Join("; ", validationErrors);
                    return result;
                }

                // Lấy dữ liệu reconciliations
                var reconciliations = await GetReconciliationsDataAsync(model);

                // Tạo Excel package
                var excelPackage = await CreateReconciliationExcelPackageAsync(reconciliations, model);

                // Lưu file Excel
                var fileName = string.IsNullOrEmpty(model.FileName) ? "DanhSachPhieuDoiSoat" : model.FileName;
                
                // The fixed "reconciliations" argument and the optional FolderPath go straight to
                // the file service. The name reported back is taken from SavedFileName, not from
                // fileName.
                var saveResult = await _excelFileService.SaveExcelFileAsync(excelPackage, fileName, "reconciliations", model.FolderPath);

                if (saveResult.Result == Result.OK)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    // Counts the reconciliations that matched the filters, so this can be zero on
                    // success.
                    result.TotalRecords = reconciliations.Count;
                    result.Result = Result.OK;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Exports one reconciliation as a form-style sheet. The model is used only for validation,
        /// the file name and the folder.
        /// </summary>
        public async Task<ReconciliationExcelExportResult> ExportReconciliationDetailAsync(int reconciliationId, ReconciliationExcelExportModel model)
        {
            var result = new ReconciliationExcelExportResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            try
            {
                var validationErrors = model.Validate();
                if (validationErrors.Any())
                {
                    result.Result = Result.InvalidData;
                    result.Message = string.Join("; ", validationErrors);
                    return result;
                }

                // Lấy chi tiết phiếu đối soát
                var reconciliationDetail = await GetReconciliationDetailDataAsync(reconciliationId);
                // A missing id is reported as InvalidData rather than Error.
                if (reconciliationDetail == null)
                {
                    result.Result = Result.InvalidData;
                    result.Message = "Không tìm thấy phiếu đối soát";
                    return result;
                }

                // Tạo Excel package cho chi tiết
                var excelPackage = await CreateReconciliationDetailExcelPackageAsync(reconciliationDetail, model);

                // Lưu file Excel
                var fileName = string.IsNullOrEmpty(model.FileName) ? $"ChiTietPhieuDoiSoat_{reconciliationId}" : model.FileName;
                
                var saveResult = await _excelFileService.SaveExcelFileAsync(excelPackage, fileName, "reconciliations", model.FolderPath);

                if (saveResult.Result == Result.OK)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    result.TotalRecords = 1; // Chi tiết 1 phiếu đối soát
                    result.Result = Result.OK;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Each filter is applied only when its model value is set, and all applied filters combine
        /// with AND. With no filters set, every reconciliation is returned.
        /// </summary>
        private async Task<List<Reconciliation>> GetReconciliationsDataAsync(ReconciliationExcelExportModel model)
        {
            var query = _reconciliationRepository.Query()
                .Include(r => r.Customer)
                .Include(r => r.Orders)
                    .ThenInclude(ro => ro.Order)
                        .ThenInclude(o => o.Addresses) // Include sender/receiver addresses
                .Include(r => r.Orders)
                    .ThenInclude(ro => ro.Order)
                        .ThenInclude(o => o.Packages) // Include products
                .Include(r => r.Orders)
                    .ThenInclude(ro => ro.Order)
                        .ThenInclude(o => o.OrderFin) // Include financial info
                .AsQueryable();

            // Apply filters
            if (model.ReconciliationIds != null && model.ReconciliationIds.Any())
            {
                // A null or empty id list means no id restriction, not an empty result.
                query = query.Where(r => model.ReconciliationIds.Contains(r.Id));
            }

            if (model.FromDate.HasValue)
            {
                // Both date bounds are inclusive and are compared against CreatedTime.
                query = query.Where(r => r.CreatedTime >= model.FromDate.Value);
            }

            if (model.ToDate.HasValue)
            {
                query = query.Where(r => r.CreatedTime <= model.ToDate.Value);
            }

            if (model.CustomerId.HasValue)
            {
                query = query.Where(r => r.CustomerId == model.CustomerId.Value);
            }

            if (model.Status.HasValue)
            {
                // The model carries the status as an int, so the enum is cast to its underlying
                // value before comparing.
                query = query.Where(r => (int)r.Status == model.Status.Value);
            }

            // Order by CreatedTime desc
            query = query.OrderByDescending(r => r.CreatedTime);

            // The three include chains each start again from r.Orders because each ThenInclude
            // path can reach only one branch. EF merges them into a single loaded graph.
            return await query.ToListAsync();
        }

        /// <summary>
        /// Loads the same graph as the list query, plus Transaction. Returns null when no
        /// reconciliation has the given id.
        /// </summary>
        private async Task<Reconciliation?> GetReconciliationDetailDataAsync(int reconciliationId)
        {
            return await _reconciliationRepository.Query()
                .Include(r => r.Customer)
                .Include(r => r.Orders)
                    .ThenInclude(ro => ro.Order)
                        .ThenInclude(o => o.Addresses) // Include sender/receiver addresses
                .Include(r => r.Orders)
                    .ThenInclude(ro => ro.Order)
                        .ThenInclude(o => o.Packages) // Include products
                .Include(r => r.Orders)
                    .ThenInclude(ro => ro.Order)
                        .ThenInclude(o => o.OrderFin) // Include financial info
                .Include(r => r.Transaction)
                .FirstOrDefaultAsync(r => r.Id == reconciliationId);
        }

        /// <summary>
        /// Nothing inside awaits, so the sheet is built synchronously and wrapped in a completed
        /// task. Header, fill and format must run in this order because the formatting auto-fits
        /// against the written content.
        /// </summary>
        private Task<ExcelPackage> CreateReconciliationExcelPackageAsync(List<Reconciliation> reconciliations, ReconciliationExcelExportModel model)
        {
            var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Danh sách phiếu đối soát");

            // Set headers
            SetupReconciliationHeaders(worksheet);
            
            // Fill data
            FillReconciliationData(worksheet, reconciliations);
            
            // Format worksheet
            FormatReconciliationWorksheet(worksheet, reconciliations.Count);

            return Task.FromResult(package);
        }

        /// <summary>
        /// Formatting runs last because it reads the sheet's used range, which only covers
        /// everything once the header, info and order rows are written.
        /// </summary>
        private Task<ExcelPackage> CreateReconciliationDetailExcelPackageAsync(Reconciliation reconciliationDetail, ReconciliationExcelExportModel model)
        {
            var package = new ExcelPackage();
            
            // Main detail worksheet only
            var detailWorksheet = package.Workbook.Worksheets.Add("Phiếu đối soát chi tiết");
            
            // Company header (row 1)
            AddCompanyHeader(detailWorksheet);
            
            // General info (from row 2)
            AddReconciliationGeneralInfo(detailWorksheet, reconciliationDetail);
            
            // Orders detail
            AddReconciliationOrdersDetail(detailWorksheet, reconciliationDetail);
            
            // Format detail worksheet
            FormatReconciliationDetailWorksheet(detailWorksheet);

            return Task.FromResult(package);
        }

        /// <summary>
        /// Places a three-part rich-text block in the merged A1:B1 and the title in the merged
        /// C1:E1. The newlines inside the runs show as separate lines only because wrap text is
        /// enabled later in FormatReconciliationDetailWorksheet.
        /// </summary>
        private void AddCompanyHeader(ExcelWorksheet worksheet)
        {
            // Company header - rich text with website and hotline
            var headerCell = worksheet.Cells[1, 1];
            // Text and style go on the top-left cell, because that is the cell a merged area
            // displays.
            worksheet.Cells[1, 1, 1, 2].Merge = true;
            headerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            headerCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // Rich text content
            var richText1 = headerCell.RichText.Add("CÔNG TY TNHH FENLELIX EXPRESS");
            richText1.Bold = true;
            richText1.Size = 14;

            var richText2 = headerCell.RichText.Add("\nWebsite: https://ladaexpress.example");
            richText2.Bold = false;
            richText2.Size = 10;

            var richText3 = headerCell.RichText.Add("\nHotline: 1900.555.010");
            richText3.Bold = false;
            richText3.Size = 10;

            // PHIẾU ĐỐI SOÁT title
            var titleCell = worksheet.Cells[1, 3];
            worksheet.Cells[1, 3, 1, 5].Merge = true;
            titleCell.Value = "PHIẾU ĐỐI SOÁT";
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Size = 16;
            titleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Labels sit in columns A and D, with their values in B and E. Row 4 has only the
        /// right-hand pair, so A4:B4 stay blank.
        /// </summary>
        private void AddReconciliationGeneralInfo(ExcelWorksheet worksheet, Reconciliation reconciliation)
        {
            // General info starting from row 2
            worksheet.Cells[2, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[2, 1].Value = "Mã phiếu đối soát:";
            worksheet.Cells[2, 2].Value = reconciliation.Code;
            worksheet.Cells[2, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[2, 4].Value = "Tổng tiền thu hộ:";
            worksheet.Cells[2, 5].Value = reconciliation.TotalCodAmount;
            // Shows group separators and a currency sign with no decimals. For example, 1234567
            // appears as 1,234,567 ₫, with the separator depending on the workbook locale.
            worksheet.Cells[2, 5].Style.Numberformat.Format = "#,##0 ₫";

            worksheet.Cells[3, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;   
            worksheet.Cells[3, 1].Value = "Khách hàng:";
            // An absent customer yields an empty cell instead of throwing.
            worksheet.Cells[3, 2].Value = reconciliation.Customer?.FullName ?? "";
            worksheet.Cells[3, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[3, 4].Value = "Tổng cước phí:";
            worksheet.Cells[3, 5].Value = reconciliation.TotalFeeAmount;
            worksheet.Cells[3, 5].Style.Numberformat.Format = "#,##0 ₫";

            worksheet.Cells[4, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[4, 4].Value = "Số tiền thực nhận:";
            worksheet.Cells[4, 5].Value = reconciliation.NetAmount;
            worksheet.Cells[4, 5].Style.Numberformat.Format = "#,##0 ₫";
        }

        /// <summary>
        /// Writes the merged A5:E5 section title and the row 6 column headers, then one row per
        /// order starting at row 7. The five columns match the widths set in
        /// FormatReconciliationDetailWorksheet.
        /// </summary>
        private void AddReconciliationOrdersDetail(ExcelWorksheet worksheet, Reconciliation reconciliation)
        {
            // Orders header
            worksheet.Cells[5, 1].Value = "DANH SÁCH ĐƠN HÀNG";
            worksheet.Cells[5, 1, 5, 5].Merge = true;
            worksheet.Cells[5, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[5, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[5, 1].Style.Font.Bold = true;
            worksheet.Cells[5, 1].Style.Font.Size = 14;

            worksheet.Cells[5, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            // Column headers for orders
            worksheet.Cells[6, 1].Value = "Mã đơn hàng";
            worksheet.Cells[6, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[6, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[6, 2].Value = "Địa chỉ gửi";
            worksheet.Cells[6, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[6, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[6, 3].Value = "Địa chỉ nhận";
            worksheet.Cells[6, 3].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[6, 3].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[6, 4].Value = "Sản phẩm";
            worksheet.Cells[6, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[6, 4].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            worksheet.Cells[6, 5].Value = "Tài chính";
            worksheet.Cells[6, 5].Style.VerticalAlignment = ExcelVerticalAlignment.Center;
            worksheet.Cells[6, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // The index advances only when an order is written, so links whose Order is null leave
            // no blank gap row.
            int orderRowIndex = 7;
            
            if (reconciliation.Orders != null && reconciliation.Orders.Any())
            {
                foreach (var orderRecon in reconciliation.Orders)
                {
                    var order = orderRecon.Order;
                    if (order != null)
                    {
                        // Mã đơn hàng
                        worksheet.Cells[orderRowIndex, 1].Value = order.Code ?? "";
                        worksheet.Cells[orderRowIndex, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                        // Địa chỉ gửi
                        var senderAddress = GetSenderAddress(order);
                        worksheet.Cells[orderRowIndex, 2].Value = senderAddress;
                        worksheet.Cells[orderRowIndex, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                        // Địa chỉ nhận
                        var receiverAddress = GetReceiverAddress(order);
                        worksheet.Cells[orderRowIndex, 3].Value = receiverAddress;
                        worksheet.Cells[orderRowIndex, 3].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                        // Sản phẩm
                        var products = GetOrderProducts(order);
                        worksheet.Cells[orderRowIndex, 4].Value = products;
                        worksheet.Cells[orderRowIndex, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                        // Tài chính
                        var financeInfo = GetOrderFinancialInfo(order);
                        worksheet.Cells[orderRowIndex, 5].Value = financeInfo;
                        worksheet.Cells[orderRowIndex, 5].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                        orderRowIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first address of type Send and returns an empty string when there is none or
        /// Addresses is null. Address2 is appended after a comma only when non-empty, so name "An",
        /// a phone number, "12 X" and "Ward Y" give "An\n&lt;phone&gt;\n12 X, Ward Y".
        /// </summary>
        private string GetSenderAddress(Lada.Framework.Data.Domains.Orders.Order order)
        {
            var sender = order.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Send);
            if (sender != null)
            {
                var fullAddress = string.IsNullOrEmpty(sender.Address2) ? 
                    sender.Address1 : 
                    $"{sender.Address1}, {sender.Address2}";
                return $"{sender.Name}\n{sender.PhoneNumber1}\n{fullAddress}";
            }
            return "";
        }

        /// <summary>
        /// Same layout as the sender text, but uses the first address of type Receive.
        /// </summary>
        private string GetReceiverAddress(Lada.Framework.Data.Domains.Orders.Order order)
        {
            var receiver = order.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Receive);
            if (receiver != null)
            {
                var fullAddress = string.IsNullOrEmpty(receiver.Address2) ? 
                    receiver.Address1 : 
                    $"{receiver.Address1}, {receiver.Address2}";
                return $"{receiver.Name}\n{receiver.PhoneNumber1}\n{fullAddress}";
            }
            return "";
        }

        private string GetOrderProducts(Lada.Framework.Data.Domains.Orders.Order order)
        {
            if (order.Packages != null && order.Packages.Any())
            {
                // Writes one line per package. For example, ("Box", 2) and ("Bag", 1) give "Box -
                // 2 kiện\nBag - 1 kiện".
                var products = order.Packages.Select(p => $"{p.Name} - {p.Quantity} kiện");
                return string.Join("\n", products);
            }
            return "";
        }

        private string GetOrderFinancialInfo(Lada.Framework.Data.Domains.Orders.Order order)
        {
            if (order.OrderFin != null)
            {
                // The received amount is computed here as CollectAmount minus TotalFeeAfterVat,
                // not read from a stored field. N0 uses the current culture with no decimals, so
                // 500000 and 35000 give "Thực nhận: 465,000" under en-US.
                return $"Thu hộ: {order.OrderFin.CollectAmount:N0}\nCước phí: {order.OrderFin.TotalFeeAfterVat:N0}\nThực nhận: {(order.OrderFin.CollectAmount - order.OrderFin.TotalFeeAfterVat):N0}";
            }
            return "";
        }

        /// <summary>
        /// Styles the fixed form areas, then sizes the order rows based on how far the used range
        /// reaches.
        /// </summary>
        private void FormatReconciliationDetailWorksheet(ExcelWorksheet worksheet)
        {
            // Set height for header rows
            worksheet.Row(1).Height = 60; // Company header
            // Rows 2-4 default height
            
            // Border for company header (row 1)
            var companyHeaderRange = worksheet.Cells[1, 1, 1, 5];
            // Border sides set on a range apply to every cell in it, so this draws a full grid
            // over A1:E1 and not just an outline.
            companyHeaderRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;          

            // Border for general info (rows 2-4)
            var generalInfoRange = worksheet.Cells[2, 1, 4, 5];
            generalInfoRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            generalInfoRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            generalInfoRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            generalInfoRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;

            // Orders column header formatting (row 6)
            var ordersHeaderRange = worksheet.Cells[6, 1, 6, 5];
            ordersHeaderRange.Style.Font.Bold = true;
            ordersHeaderRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
            ordersHeaderRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
            ordersHeaderRange.Style.Font.Color.SetColor(System.Drawing.Color.White); // White text for better contrast
            ordersHeaderRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Enable word wrap for all cells to display multi-line content properly
            var allCellsRange = worksheet.Cells[worksheet.Dimension.Address];
            allCellsRange.Style.WrapText = true;

            // Set column widths
            worksheet.Column(1).Width = 15; // Mã đơn hàng
            worksheet.Column(2).Width = 35; // Địa chỉ gửi
            worksheet.Column(3).Width = 35; // Địa chỉ nhận
            worksheet.Column(4).Width = 30; // Sản phẩm
            worksheet.Column(5).Width = 25; // Tài chính

            // Set row heights
            worksheet.Row(5).Height = 40; // Orders header row for centered content
            worksheet.Row(6).Height = 30; // Column header row

            // Set larger height for data rows to accommodate multi-line content
            var lastRow = worksheet.Dimension?.End.Row ?? 6;
            if (lastRow > 6)
            {
                for (int row = 7; row <= lastRow; row++)
                {
                    worksheet.Row(row).Height = 60; // Larger rows for multi-line content
                }
                
                // Add borders for orders table
                var ordersTableRange = worksheet.Cells[6, 1, lastRow, 5];
                ordersTableRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                ordersTableRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
                ordersTableRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
                ordersTableRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Writes the header into row 1, columns 1–12 in array order. FillReconciliationData writes
        /// its values into these same column positions.
        /// </summary>
        private void SetupReconciliationHeaders(ExcelWorksheet worksheet)
        {
            var headers = new[] {
                "STT", "Mã phiếu đối soát", "Khách hàng", "Ngày tạo", "Người tạo",
                "Tổng tiền", "Trạng thái", "Ngày xác nhận", "Người xác nhận",
                "Ngày chuyển khoản", "Người chuyển khoản", "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }

        private void FillReconciliationData(ExcelWorksheet worksheet, List<Reconciliation> reconciliations)
        {
            // Data starts under the header at row 2, so row - 1 yields a 1-based sequence number.
            int row = 2;
            foreach (var reconciliation in reconciliations)
            {
                worksheet.Cells[row, 1].Value = row - 1; // STT
                worksheet.Cells[row, 2].Value = reconciliation.Code;
                worksheet.Cells[row, 3].Value = reconciliation.Customer?.FullName ?? "";
                // Dates are written as formatted text, not as Excel dates, and a null value
                // becomes an empty cell.
                worksheet.Cells[row, 4].Value = reconciliation.CreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
                worksheet.Cells[row, 5].Value = reconciliation.CreatedByUserName ?? "";
                // The numeric NetAmount goes into column 6 as a raw number, since no number format
                // is applied on this sheet.
                worksheet.Cells[row, 6].Value = reconciliation.NetAmount;
                worksheet.Cells[row, 7].Value = GetStatusDescription(reconciliation.Status);
                worksheet.Cells[row, 8].Value = reconciliation.UpdatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
                worksheet.Cells[row, 9].Value = reconciliation.UpdatedByUserName ?? "";
                worksheet.Cells[row, 10].Value = reconciliation.TransferDate?.ToString("dd/MM/yyyy HH:mm") ?? "";
                worksheet.Cells[row, 11].Value = reconciliation.TransferredByUsername ?? "";
                worksheet.Cells[row, 12].Value = reconciliation.Note ?? "";
                
                row++;
            }
        }

        /// <summary>
        /// 12 matches the header count. For example, 5 reconciliations produce borders over A1:L6,
        /// and zero produce borders over the header row only.
        /// </summary>
        private void FormatReconciliationWorksheet(ExcelWorksheet worksheet, int dataRowCount)
        {
            // Format header
            var headerRange = worksheet.Cells[1, 1, 1, 12];
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightBlue);
            headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Auto-fit columns
            worksheet.Cells.AutoFitColumns();

            // Add borders to data
            var dataRange = worksheet.Cells[1, 1, dataRowCount + 1, 12];
            dataRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        }

        /// <summary>
        /// Maps the four known statuses to display text. Any other value falls back to the enum's
        /// ToString, which is its name or, if undefined, its number.
        /// </summary>
        private string GetStatusDescription(Lada.Framework.Data.Domains.Finance.ReconciliationStatus status)
        {
            return status switch
            {
                Lada.Framework.Data.Domains.Finance.ReconciliationStatus.Draft => "Nháp",
                Lada.Framework.Data.Domains.Finance.ReconciliationStatus.Confirmed => "Đã xác nhận",
                Lada.Framework.Data.Domains.Finance.ReconciliationStatus.Transferred => "Đã chuyển tiền",
                Lada.Framework.Data.Domains.Finance.ReconciliationStatus.Cancelled => "Đã hủy",
                _ => status.ToString()
            };
        }
    }
}

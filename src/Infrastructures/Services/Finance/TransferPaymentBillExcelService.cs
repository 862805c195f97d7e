/*
 * Builds Excel workbooks with EPPlus for transfer payment bills and hands them to an Excel file
 * service for saving. The three public exports follow one shape: validate the model, load data,
 * build an ExcelPackage with a single worksheet, choose a default file name when none is given,
 * save, then copy the save outcome into a result with start and end timestamps. The bill list and
 * single-bill exports read bills through the repository with customer, orders and transaction
 * eager-loaded. The customer export gets its rows from the transfer payment bill service instead.
 * Sheet builders write cells at fixed row and column positions, and in every builder the
 * formatting step runs last because it depends on what the earlier steps wrote.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using OfficeOpenXml;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Crm;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Dịch vụ xử lý file Excel cho phiếu chuyển khoản
    /// </summary>
    public class TransferPaymentBillExcelService : ITransferPaymentBillExcelService
    {
        /// <summary>
        /// Used only when loading a customer's transferable orders; the two bill exports go
        /// straight to the repository instead.
        /// </summary>
        private readonly ITransferPaymentBillService _transferPaymentBillService;
        /// <summary>
        /// Source of both bill queries; each query chains its own Include calls, so the sheet
        /// builders can read navigation properties without loading anything further.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Finance.TransferPaymentBill> _transferPaymentBillRepository;
        private readonly IRepository<TransferPaymentBillOrder> _transferPaymentBillOrderRepository;
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Order> _orderRepository;
        /// <summary>
        /// Every finished package passes through this service's SaveExcelFileAsync, and its result
        /// decides whether an export reports Ok.
        /// </summary>
        private readonly IExcelFileService _excelFileService;

        public TransferPaymentBillExcelService(
            ITransferPaymentBillService transferPaymentBillService,
            IRepository<Lada.Framework.Data.Domains.Finance.TransferPaymentBill> transferPaymentBillRepository,
            IRepository<TransferPaymentBillOrder> transferPaymentBillOrderRepository,
            IRepository<Customer> customerRepository,
            IRepository<Order> orderRepository,
            IExcelFileService excelFileService)
        {
            // Dependencies are stored exactly as injected; nothing here checks them, so a missing
            // registration shows up only when an export first touches that field.
            _transferPaymentBillService = transferPaymentBillService;
            _transferPaymentBillRepository = transferPaymentBillRepository;
            _transferPaymentBillOrderRepository = transferPaymentBillOrderRepository;
            _customerRepository = customerRepository;
            _orderRepository = orderRepository;
            _excelFileService = excelFileService;
        }

        /// <summary>
        /// Xuất danh sách phiếu chuyển khoản ra file Excel
        /// </summary>
        public async Task<TransferPaymentBillExcelExportResult> ExportTransferPaymentBillsAsync(TransferPaymentBillExcelExportModel model)
        {
            // The start time is taken before validation, so it also covers runs that end early.
            var result = new TransferPaymentBillExcelExportResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            // Any exception thrown while querying, building or saving is caught below and reported
            // as Result.Exception, so callers get a result object rather than an exception.
            try
            {
                // Validate model
                var errors = model.Validate();
                // Validation messages are joined with "; ", so two errors "A" and "B" become the
                // single message "A; B". Returning here skips the end-time assignment at the
                // bottom, so ProcessEndTime keeps its default value.
                if (errors.Any())
                {
                    result.Result = Result.Error;
                    result.Message = string.Join("; ", errors);
                    return result;
                }

                // Lấy dữ liệu phiếu chuyển khoản
                var transferPaymentBills = await GetTransferPaymentBillsDataAsync(model);

                // Tạo file Excel
                var excelPackage = await CreateTransferPaymentBillExcelPackageAsync(transferPaymentBills, model);

                // Xác định tên file
                var fileName = string.IsNullOrEmpty(model.FileName)
                    ? $"DanhSachPhieuChuyenKhoan"
                    : model.FileName;

                // Lưu file
                var saveResult = await _excelFileService.SaveExcelFileAsync(excelPackage, fileName, "transfer-payment-bills", model.FolderPath);

                // On success the path, saved name, URL and size come from the save result.
                // TotalRecords is the number of bills loaded, which can be 0 when the filters
                // match nothing; the file is still saved, with only the header row.
                if (saveResult.Result == Result.Ok)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    result.TotalRecords = transferPaymentBills.Count;
                    result.Result = Result.Ok;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    // A failed save passes its own status and message through unchanged, and the
                    // file fields stay unset.
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                // The exception text is prefixed so the caller can tell a crash apart from a
                // validation or save failure.
                result.Result = Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            // This is reached after success, a save failure or an exception, but not after the
            // early validation return.
            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Xuất chi tiết phiếu chuyển khoản ra file Excel
        /// </summary>
        public async Task<TransferPaymentBillExcelExportResult> ExportTransferPaymentBillDetailAsync(int transferPaymentBillId, TransferPaymentBillExcelExportModel model)
        {
            // Follows the same steps as the list export, with two differences: it can report a
            // missing bill, and its default file name carries the id (id 42 gives
            // "ChiTietPhieuChuyenKhoan_42").
            var result = new TransferPaymentBillExcelExportResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            // As in the list export, failures inside this block become Result.Exception instead of
            // propagating.
            try
            {
                // Validate model
                var errors = model.Validate();
                // The same model validation as the list export runs here, even though only the
                // file name and folder path are read afterwards.
                if (errors.Any())
                {
                    result.Result = Result.Error;
                    result.Message = string.Join("; ", errors);
                    return result;
                }

                // Lấy dữ liệu chi tiết phiếu chuyển khoản
                var transferPaymentBillDetail = await GetTransferPaymentBillDetailDataAsync(transferPaymentBillId);

                // Null here means no bill has that id, and it is reported as an error before any
                // workbook is created.
                if (transferPaymentBillDetail == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy phiếu chuyển khoản";
                    return result;
                }

                // Tạo file Excel chi tiết
                var excelPackage = await CreateTransferPaymentBillDetailExcelPackageAsync(transferPaymentBillDetail, model);

                // Xác định tên file
                var fileName = string.IsNullOrEmpty(model.FileName)
                    ? $"ChiTietPhieuChuyenKhoan_{transferPaymentBillId}"
                    : model.FileName;

                // Lưu file
                var saveResult = await _excelFileService.SaveExcelFileAsync(excelPackage, fileName, "transfer-payment-bills", model.FolderPath);

                // The save outcome is mapped exactly as in the list export.
                if (saveResult.Result == Result.Ok)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    // Always 1, because this sheet describes exactly one bill.
                    result.TotalRecords = 1;
                    result.Result = Result.Ok;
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
                // The exception message prefix is the same one the list export uses.
                result.Result = Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            // As in the list export, only the early returns leave the end time unset.
            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Lấy dữ liệu phiếu chuyển khoản
        /// </summary>
        private async Task<List<Lada.Framework.Data.Domains.Finance.TransferPaymentBill>> GetTransferPaymentBillsDataAsync(TransferPaymentBillExcelExportModel model)
        {
            // Each bill order's Order is included three times so that three different child
            // collections load: Addresses, Packages and OrderFin. The detail helpers read those
            // directly. Customer and Transaction feed the list columns for customer, transfer time
            // and transfer user.
            var query = _transferPaymentBillRepository.Query()
                .Include(tpb => tpb.Customer)
                .Include(tpb => tpb.Orders)
                    .ThenInclude(tpbo => tpbo.Order)
                        .ThenInclude(o => o.Addresses)
                .Include(tpb => tpb.Orders)
                    .ThenInclude(tpbo => tpbo.Order)
                        .ThenInclude(o => o.Packages)
                .Include(tpb => tpb.Orders)
                    .ThenInclude(tpbo => tpbo.Order)
                        .ThenInclude(o => o.OrderFin)
                .Include(tpb => tpb.Transaction)
                .AsQueryable();

            // Áp dụng các bộ lọc
            if (model.TransferPaymentBillIds != null && model.TransferPaymentBillIds.Any())
            {
                // The id filter applies only when the list has entries; a null or empty list
                // exports bills of every id. Contains over a list is translated by EF Core into a
                // SQL IN condition.
                query = query.Where(tpb => model.TransferPaymentBillIds.Contains(tpb.Id));
            }

            if (model.FromDate.HasValue)
            {
                // Both date bounds are inclusive, and each can be used alone. With both set, a
                // FromDate later than ToDate matches no rows. Under SQL comparison rules, bills
                // with no CreatedTime drop out whenever either bound is set.
                query = query.Where(tpb => tpb.CreatedTime >= model.FromDate.Value);
            }

            if (model.ToDate.HasValue)
            {
                query = query.Where(tpb => tpb.CreatedTime <= model.ToDate.Value);
            }

            if (model.CustomerId.HasValue)
            {
                // Filters on the customer foreign key column, so the Customer include plays no
                // part in matching.
                query = query.Where(tpb => tpb.CustomerId == model.CustomerId.Value);
            }

            if (model.Status.HasValue)
            {
                // The status enum is cast to int before comparison because the model carries the
                // status as a number, for example the integer value of Approved.
                query = query.Where(tpb => (int)tpb.Status == model.Status.Value);
            }

            // Filters are combined with AND in the order added, and the final sort puts the newest
            // bills first. Row 2 of the sheet therefore holds the most recently created bill.
            var result = await query
                .OrderByDescending(tpb => tpb.CreatedTime)
                .ToListAsync();

            return result;
        }

        /// <summary>
        /// Lấy dữ liệu chi tiết phiếu chuyển khoản
        /// </summary>
        private async Task<Lada.Framework.Data.Domains.Finance.TransferPaymentBill?> GetTransferPaymentBillDetailDataAsync(int transferPaymentBillId)
        {
            // Like the list query, this one also loads Transaction. A bill that does not exist
            // yields null, not an exception.
            var transferPaymentBill = await _transferPaymentBillRepository.Query()
                .Include(tpb => tpb.Customer)
                .Include(tpb => tpb.Orders)
                    .ThenInclude(tpbo => tpbo.Order)
                        .ThenInclude(o => o.Addresses)
                .Include(tpb => tpb.Orders)
                    .ThenInclude(tpbo => tpbo.Order)
                        .ThenInclude(o => o.Packages)
                .Include(tpb => tpb.Orders)
                    .ThenInclude(tpbo => tpbo.Order)
                        .ThenInclude(o => o.OrderFin)
                .Include(tpb => tpb.Transaction)
                .FirstOrDefaultAsync(tpb => tpb.Id == transferPaymentBillId);

            return transferPaymentBill;
        }

        /// <summary>
        /// Tạo ExcelPackage cho phiếu chuyển khoản
        /// </summary>
        private Task<OfficeOpenXml.ExcelPackage> CreateTransferPaymentBillExcelPackageAsync(List<Lada.Framework.Data.Domains.Finance.TransferPaymentBill> transferPaymentBills, TransferPaymentBillExcelExportModel model)
        {
            // The list sheet has headers in row 1 and one bill per row from row 2. Formatting runs
            // last because AutoFitColumns measures the written data and the border range is sized
            // from the bill count.
            var excelPackage = new OfficeOpenXml.ExcelPackage();
            var worksheet = excelPackage.Workbook.Worksheets.Add("Danh sách phiếu chuyển khoản");

            // Thiết lập header
            SetupTransferPaymentBillHeaders(worksheet);

            // Điền dữ liệu
            FillTransferPaymentBillData(worksheet, transferPaymentBills);

            // Định dạng worksheet
            FormatTransferPaymentBillWorksheet(worksheet, transferPaymentBills.Count);

            // The work is synchronous; the package is wrapped in a completed task only to fit the
            // awaited call site.
            return Task.FromResult(excelPackage);
        }

        /// <summary>
        /// Tạo ExcelPackage cho chi tiết phiếu chuyển khoản
        /// </summary>
        private Task<OfficeOpenXml.ExcelPackage> CreateTransferPaymentBillDetailExcelPackageAsync(Lada.Framework.Data.Domains.Finance.TransferPaymentBill transferPaymentBillDetail, TransferPaymentBillExcelExportModel model)
        {
            // Detail sheet layout: row 1 holds the company block and title, rows 2 and 3 hold the
            // bill summary, row 4 stays empty, row 5 is the section title, row 6 the column
            // headers, and orders start at row 7. Formatting must come last because it reads
            // worksheet.Dimension to find the last order row.
            var excelPackage = new OfficeOpenXml.ExcelPackage();
            var worksheet = excelPackage.Workbook.Worksheets.Add("Phiếu chuyển khoản chi tiết");

            // Thêm header công ty
            AddCompanyHeader(worksheet);

            // Thông tin tổng quan
            AddTransferPaymentBillGeneralInfo(worksheet, transferPaymentBillDetail);

            // Danh sách đơn hàng chi tiết
            AddTransferPaymentBillOrdersDetail(worksheet, transferPaymentBillDetail);

            // Định dạng worksheet chi tiết
            FormatTransferPaymentBillDetailWorksheet(worksheet);

            return Task.FromResult(excelPackage);
        }



        /// <summary>
        /// Thêm header công ty
        /// </summary>
        private void AddCompanyHeader(OfficeOpenXml.ExcelWorksheet worksheet)
        {
            // Header công ty
            var companyHeaderCell = worksheet.Cells[1, 1];
            // A1:B1 is merged into one block that holds the logo and the stacked rich-text lines
            // below; C1:E1 is kept for the title.
            worksheet.Cells[1, 1, 1, 2].Merge = true;
            companyHeaderCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            companyHeaderCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

            // Thêm logo
            var logoPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images", "logo.svg");
            // The logo is embedded only if the file exists under the working directory's
            // wwwroot/images; otherwise the header shows text only.
            if (File.Exists(logoPath))
            {
                var logo = worksheet.Drawings.AddPicture("Logo", new FileInfo(logoPath), OfficeOpenXml.Drawing.PictureLocation.Embed);
                // EPPlus uses zero-based row and column indices here, so the picture is anchored
                // in cell A1 and shifted by the pixel offsets.
                logo.SetPosition(0, 5, 0, 100); // Row 0 (offset 5), Column 0 (offset 100)
                logo.SetSize(110, 40); // Width: 110, Height: 40
            }

            // Tên công ty
            var companyNameRange = companyHeaderCell.RichText.Add("\n\nCÔNG TY TNHH GIAO HÀNG MẪU", false);
            companyNameRange.Bold = true;
            companyNameRange.Size = 14;

            // Thông tin liên hệ
            var websiteRange = companyHeaderCell.RichText.Add("\nWebsite: https://company.example", false);
            // Bold and size are set explicitly on each run so that the contact lines do not take
            // the larger bold style of the name run.
            websiteRange.Bold = false;
            websiteRange.Size = 10;

            var hotlineRange = companyHeaderCell.RichText.Add("\nHotline: 1900.000.000", false);
            hotlineRange.Bold = false;
            hotlineRange.Size = 10;

            // Tiêu đề chính
            var titleCell = worksheet.Cells[1, 3];
            // The title is merged across C1:E1 and centred both ways, so it sits beside the
            // company block in the same row.
            worksheet.Cells[1, 3, 1, 5].Merge = true;
            titleCell.Value = "PHIẾU CHUYỂN KHOẢN";
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Size = 16;
            titleCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Thêm thông tin tổng quan phiếu chuyển khoản
        /// </summary>
        private void AddTransferPaymentBillGeneralInfo(OfficeOpenXml.ExcelWorksheet worksheet, Lada.Framework.Data.Domains.Finance.TransferPaymentBill transferPaymentBill)
        {
            // Summary cells: the label is in A2 with the bill code in B2, the customer label in A3
            // with the name in B3, and the total label in D3 with the amount in E3.
            worksheet.Cells[2, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            // Mã phiếu
            worksheet.Cells[2, 1].Value = "Mã phiếu chuyển khoản:";
            worksheet.Cells[2, 2].Value = transferPaymentBill.Code;

            // Khách hàng
            worksheet.Cells[3, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[3, 1].Value = "Khách hàng:";
            // A bill without a loaded customer shows an empty name instead of failing.
            worksheet.Cells[3, 2].Value = transferPaymentBill.Customer?.FullName ?? "";

            // Tổng cước phí
            worksheet.Cells[3, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[3, 4].Value = "Tổng cước phí:";
            worksheet.Cells[3, 5].Value = transferPaymentBill.TotalAmount;
            // The amount stays numeric and only its display changes; 1250000 shows as "1,250,000
            // ₫" when the workbook's locale groups thousands with commas.
            worksheet.Cells[3, 5].Style.Numberformat.Format = "#,##0 ₫";
        }

        /// <summary>
        /// Thêm danh sách đơn hàng chi tiết
        /// </summary>
        private void AddTransferPaymentBillOrdersDetail(OfficeOpenXml.ExcelWorksheet worksheet, Lada.Framework.Data.Domains.Finance.TransferPaymentBill transferPaymentBill)
        {
            // Mã đơn hàng
            worksheet.Cells[5, 1].Value = "DANH SÁCH ĐƠN HÀNG";
            // The section title is merged over A5:E5 so that it spans all five order columns.
            worksheet.Cells[5, 1,5, 5].Merge = true;
            worksheet.Cells[5, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            worksheet.Cells[5, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            worksheet.Cells[5, 1].Style.Font.Bold = true;
            worksheet.Cells[5, 1].Style.Font.Size = 14;
            worksheet.Cells[5, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            
            // Row 6 holds the five column headers. Their fill, font colour and borders are applied
            // later by the formatting method.
            worksheet.Cells[6, 1].Value = "Mã đơn hàng";
            worksheet.Cells[6, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin ngời gửi
            worksheet.Cells[6, 2].Value = "Địa chỉ gửi";
            worksheet.Cells[6, 2].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin người nhận
            worksheet.Cells[6, 3].Value = "Địa chỉ nhận";
            worksheet.Cells[6, 3].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 3].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin sản phẩm
            worksheet.Cells[6, 4].Value = "Sản phẩm";
            worksheet.Cells[6, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 4].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Chi phí tài chính (COD, Cước phí, Phí thu hộ)
            worksheet.Cells[6, 5].Value = "Tài chính";
            worksheet.Cells[6, 5].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 5].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Data starts at row 7 and moves down one row for each bill order whose Order is
            // loaded; links without an Order are skipped without using up a row. With no orders at
            // all, nothing is written below row 6.
            var currentRow = 7;
            if (transferPaymentBill.Orders != null && transferPaymentBill.Orders.Any())
            {
                foreach (var transferPaymentBillOrder in transferPaymentBill.Orders)
                {
                    // The order comes from the bill's link entity; its addresses, packages and
                    // financial record were loaded by the detail query.
                    var order = transferPaymentBillOrder.Order;
                    if (order != null)
                    {
                        // Mã đơn hàng
                        worksheet.Cells[currentRow, 1].Value = order.Code ?? "";
                        worksheet.Cells[currentRow, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                        
                        // Thông tin người gửi
                        var senderAddress = GetSenderAddress(order);
                        // Each address cell holds three lines separated by "\n"; they display as
                        // separate lines only because the formatting step turns on text wrapping.
                        worksheet.Cells[currentRow, 2].Value =senderAddress;
                        worksheet.Cells[currentRow, 2].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                        
                        // Thông tin người nhận
                        var receiverAddress = GetReceiverAddress(order);
                        worksheet.Cells[currentRow, 3].Value = receiverAddress;
                        worksheet.Cells[currentRow, 3].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                        
                        // Thông tin sản phẩm
                        var productInfo = GetOrderProducts(order);
                        // Products are listed one per line, and an order with no packages leaves
                        // the cell empty.
                        worksheet.Cells[currentRow, 4].Value = productInfo;
                        worksheet.Cells[currentRow, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                        
                        // Chi phí tài chính
                        var financialInfo = GetOrderFinancialInfo(order);
                        // This cell gets a formatted string, not a number, so Excel treats the fee
                        // as text.
                        worksheet.Cells[currentRow, 5].Value = financialInfo;
                        worksheet.Cells[currentRow, 5].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                        currentRow++;
                    }
                }
            }
        }


        /// <summary>
        /// Lấy địa chỉ người gửi
        /// </summary>
        private string GetSenderAddress(Lada.Framework.Data.Domains.Orders.Order order)
        {
            // Takes the first address marked Sender; if there is none, or Addresses is null, the
            // cell is left empty.
            var address = order.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Sender);
            if (address != null)
            {
                // Address2 is appended only when it is not empty: Address1 "12 A St" with Address2
                // "Ward 3" gives "12 A St, Ward 3", and with no Address2 just "12 A St".
                var fullAddress = string.IsNullOrEmpty(address.Address2) 
                    ? address.Address1 
                    : $"{address.Address1}, {address.Address2}";
                // The output is three lines (name, first phone number, address), the same shape
                // the receiver helper produces.
                return $"{address.Name}\n{address.PhoneNumber1}\n{fullAddress}";
            }
            return "";
        }

        /// <summary>
        /// Lấy địa chỉ người nhận
        /// </summary>
        private string GetReceiverAddress(Lada.Framework.Data.Domains.Orders.Order order)
        {
            // Mirrors GetSenderAddress but picks the first Receiver address, so a change to the
            // line format should be made in both helpers.
            var address = order.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Receiver);
            if (address != null)
            {
                var fullAddress = string.IsNullOrEmpty(address.Address2) 
                    ? address.Address1 
                    : $"{address.Address1}, {address.Address2}";
                return $"{address.Name}\n{address.PhoneNumber1}\n{fullAddress}";
            }
            return "";
        }

        /// <summary>
        /// Lấy thông tin sản phẩm
        /// </summary>
        private string GetOrderProducts(Lada.Framework.Data.Domains.Orders.Order order)
        {
            // Each package becomes one line in the form "Name - Quantity kiện", so packages
            // "Box"×2 and "Bag"×1 give "Box - 2 kiện\nBag - 1 kiện".
            if (order.Packages != null && order.Packages.Any())
            {
                var products = order.Packages.Select(p => $"{p.Name} - {p.Quantity} kiện");
                return string.Join("\n", products);
            }
            return "";
        }

        /// <summary>
        /// Lấy thông tin tài chính đơn hàng
        /// </summary>
        private string GetOrderFinancialInfo(Lada.Framework.Data.Domains.Orders.Order order)
        {
            // Without a loaded financial record the cell is left empty.
            var orderFin = order.OrderFin;
            if (orderFin != null)
            {
                var codAmount = orderFin.CollectAmount;
                var feeAmount = orderFin.TotalFeeAfterVat;
                var remittanceFee = codAmount - feeAmount;
                
                // Only the fee after VAT is shown, formatted with the N0 pattern of the current
                // thread culture; 35000 becomes "35,000" under en-US.
                return $"{feeAmount:N0}";
            }
            return "";
        }

        /// <summary>
        /// Định dạng worksheet chi tiết
        /// </summary>
        private void FormatTransferPaymentBillDetailWorksheet(OfficeOpenXml.ExcelWorksheet worksheet)
        {
            // Thiết lập chiều cao cho hàng header công ty để chứa logo
            worksheet.Row(1).Height = 95;

            // Thêm border cho header công ty
            var companyHeaderRange = worksheet.Cells[1, 1, 1, 5];
            // Setting a border on a range applies it to every cell edge in that range, so the
            // merged header block and the title both get outlined.
            companyHeaderRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

            // Thêm border cho thông tin tổng quan (hàng 2-4)
            var generalInfoRange = worksheet.Cells[2, 1, 4, 5];
            // Rows 2 to 4 are bordered even where cells are empty, including the spacer row 4, so
            // the summary reads as one boxed area.
            generalInfoRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            generalInfoRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            generalInfoRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            generalInfoRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

            // Tô màu header cho danh sách đơn hàng (hàng headers)
            var orderHeaderRange = worksheet.Cells[6, 1, 6, 5];
            orderHeaderRange.Style.Font.Bold = true;
            // PatternType must be Solid before BackgroundColor is set, because EPPlus rejects a
            // background colour on a cell with no fill pattern.
            orderHeaderRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            orderHeaderRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
            orderHeaderRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
            orderHeaderRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

            // Thiết lập wrap text
            var dataRange = worksheet.Cells[worksheet.Dimension.Address];
            dataRange.Style.WrapText = true;


            // Thiết lập chiều rộng cho từng loại cột trong danh sách đơn hàng
            worksheet.Column(1).Width = 15; // Mã đơn hàng
            worksheet.Column(2).Width = 35; // Địa chỉ gửi
            worksheet.Column(3).Width = 35; // Địa chỉ nhận  
            worksheet.Column(4).Width = 30; // Sản phẩm
            worksheet.Column(5).Width = 25; // Tài chính

            // Thêm chiều cao cho dòng đầu tiên (hàng 5)
            worksheet.Row(5).Height = 40; // Chiều cao 40
            worksheet.Row(6).Height = 30; // Chiều cao 30
            
            // The last used row is above 6 only when at least one order row was written; with no
            // orders, both the height loop and the order-table border are skipped.
            var lastRow = worksheet.Dimension?.End.Row ?? 6;
            if (lastRow > 6)
            {
                // Thiết lập chiều cao mặc định cho các hàng dữ liệu (bắt đầu từ hàng 7)
                for (int row = 7; row <= lastRow; row++)
                {
                    // Every order row gets the same fixed height rather than one fitted to its
                    // content.
                    worksheet.Row(row).Height = 60; // Chiều cao 60 cho hàng dữ liệu
                }
                // Thêm border cho danh sách đơn hàng (từ hàng header 6 đến hết)
                var orderListRange = worksheet.Cells[6, 1, lastRow, 5];
                orderListRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                orderListRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                orderListRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                orderListRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }
        }

        /// <summary>
        /// Thiết lập header cho worksheet
        /// </summary>
        private void SetupTransferPaymentBillHeaders(OfficeOpenXml.ExcelWorksheet worksheet)
        {
            // There are twelve columns. Their order must match the cell positions in
            // FillTransferPaymentBillData and the 12-column ranges in
            // FormatTransferPaymentBillWorksheet.
            var headers = new[]
            {
                "STT",
                "Mã phiếu chuyển khoản",
                "Khách hàng",
                "Ngày tạo",
                "Người tạo",
                "Tổng tiền",
                "Trạng thái",
                "Ngày duyệt",
                "Người duyệt",
                "Ngày chuyển khoản",
                "Người chuyển khoản",
                "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                // Cell indices are 1-based, so header i goes to column i + 1.
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }

        /// <summary>
        /// Điền dữ liệu vào worksheet
        /// </summary>
        private void FillTransferPaymentBillData(OfficeOpenXml.ExcelWorksheet worksheet, List<Lada.Framework.Data.Domains.Finance.TransferPaymentBill> transferPaymentBills)
        {
            // Data starts below the header, so the running number is currentRow - 1: the bill in
            // row 2 is numbered 1, and the one in row 3 is numbered 2.
            var currentRow = 2;

            foreach (var tpb in transferPaymentBills)
            {
                worksheet.Cells[currentRow, 1].Value = currentRow - 1; // STT
                worksheet.Cells[currentRow, 2].Value = tpb.Code;
                worksheet.Cells[currentRow, 3].Value = tpb.Customer?.FullName ?? "";
                // Dates are written as formatted text in the "dd/MM/yyyy HH:mm" pattern, not as
                // Excel dates. They sort as text in Excel, and a missing value leaves the cell
                // empty.
                worksheet.Cells[currentRow, 4].Value = tpb.CreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
                worksheet.Cells[currentRow, 5].Value = tpb.CreatedByUserName ?? "";
                // The total is written as a raw number with no currency format, unlike the detail
                // sheet.
                worksheet.Cells[currentRow, 6].Value = tpb.TotalAmount;
                // The status is shown through its localized label; any value outside the mapped
                // cases shows its enum name.
                worksheet.Cells[currentRow, 7].Value = GetStatusDescription(tpb.Status);
                worksheet.Cells[currentRow, 8].Value = tpb.ApprovedDate?.ToString("dd/MM/yyyy HH:mm") ?? "";
                worksheet.Cells[currentRow, 9].Value = tpb.ApprovedByUsername ?? "";
                // The transfer time and user come from the linked transaction; a bill without one
                // leaves both cells empty.
                worksheet.Cells[currentRow, 10].Value = tpb.Transaction?.CreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
                worksheet.Cells[currentRow, 11].Value = tpb.Transaction?.CreatedByUserName ?? "";
                worksheet.Cells[currentRow, 12].Value = tpb.Note ?? "";

                currentRow++;
            }
        }

        /// <summary>
        /// Định dạng worksheet
        /// </summary>
        private void FormatTransferPaymentBillWorksheet(OfficeOpenXml.ExcelWorksheet worksheet, int dataRowCount)
        {
            // Định dạng header
            var headerRange = worksheet.Cells[1, 1, 1, 12];
            headerRange.Style.Font.Bold = true;
            // The fill pattern is set before the colour, for the same EPPlus reason as in the
            // detail sheet.
            headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.LightCoral);
            headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

            // Auto-fit columns
            worksheet.Cells.AutoFitColumns();

            // Thêm border
            var dataRange = worksheet.Cells[1, 1, dataRowCount + 1, 12];
            dataRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            dataRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            dataRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            dataRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        }

        /// <summary>
        /// Lấy mô tả trạng thái
        /// </summary>
        private string GetStatusDescription(TransferPaymentBillStatus status)
        {
            // Draft, Approved and Cancelled get Vietnamese labels; any other value falls back to
            // the enum member name.
            return status switch
            {
                TransferPaymentBillStatus.Draft => "Nháp",
                TransferPaymentBillStatus.Approved => "Đã duyệt",
                TransferPaymentBillStatus.Cancelled => "Đã hủy",
                _ => status.ToString()
            };
        }

        /// <summary>
        /// Lấy mô tả độ ưu tiên
        /// </summary>
        private string GetPriorityDescription(TransferPaymentBillPriority priority)
        {
            // Low, Normal and High are mapped; any other value falls back to its enum name.
            return priority switch
            {
                TransferPaymentBillPriority.Low => "Thấp",
                TransferPaymentBillPriority.Normal => "Trung bình",
                TransferPaymentBillPriority.High => "Cao",
                _ => priority.ToString()
            };
        }

        /// <summary>
        /// Xuất danh sách đơn hàng nợ cước của khách hàng
        /// </summary>
        public async Task<TransferPaymentBillExcelExportResult> ExportCustomerTransferableOrdersAsync(CustomerTransferableOrdersExcelExportModel model)
        {
            // Follows the same validate, load, build and save sequence as the bill exports, but
            // uses its own model and data source, and saves with the
            // "customer-transferable-orders" key instead of the bill key.
            var result = new TransferPaymentBillExcelExportResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            try
            {
                // Validate model
                var errors = model.Validate();
                // Validation failures return here without an end time, as in the other exports.
                if (errors.Any())
                {
                    result.Result = Result.Error;
                    result.Message = string.Join("; ", errors);
                    return result;
                }

                // Lấy dữ liệu đơn hàng nợ cước
                var customerTransferableOrders = await GetCustomerTransferableOrdersDataAsync(model.CustomerId);
                // A null result from the service is reported as a missing customer. The default
                // file name then embeds the customer's full name and today's date in yyyyMMdd
                // form.
                if (customerTransferableOrders == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy khách hàng";
                    return result;
                }

                // Tạo file Excel
                var excelPackage = await CreateCustomerTransferableOrdersExcelPackageAsync(customerTransferableOrders, model);

                // Xác định tên file
                var fileName = string.IsNullOrEmpty(model.FileName)
                    ? $"DonHangNoCuoc_{customerTransferableOrders.Customer.FullName}_{DateTime.Now:yyyyMMdd}"
                    : model.FileName;

                // Lưu file
                var saveResult = await _excelFileService.SaveExcelFileAsync(excelPackage, fileName, "customer-transferable-orders", model.FolderPath);

                // On success the record count is the number of transferable orders returned, not
                // the number of rows in the sheet.
                if (saveResult.Result == Result.Ok)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    result.TotalRecords = customerTransferableOrders.Orders.Count;
                    result.Result = Result.Ok;
                    result.Message = "Xuất file Excel thành công";
                }
                else
                {
                    // The save status and message are passed through unchanged, as in the other
                    // exports.
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised while building the file name, ends up here.
                result.Result = Result.Exception;
                result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            }

            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Lấy dữ liệu đơn hàng nợ cước của khách hàng
        /// </summary>
        private async Task<CustomerTransferableOrdersModel?> GetCustomerTransferableOrdersDataAsync(int customerId)
        {
            // Tạo CurrentUser mock cho service call
            var currentUser = new Lada.Framework.Infrastructures.CurrentUser
            {
                UserId = 1, // System user
                UserName = "System",
                Roles = new List<string>()
            };

            // The user built above has no roles and is passed to the bill service; whatever that
            // service returns, null included, goes back to the caller unchanged.
            var result = await _transferPaymentBillService.GetTransferableOrdersByCustomer(customerId, currentUser);
            return result;
        }

        /// <summary>
        /// Tạo ExcelPackage cho danh sách đơn hàng nợ cước
        /// </summary>
        private Task<OfficeOpenXml.ExcelPackage> CreateCustomerTransferableOrdersExcelPackageAsync(CustomerTransferableOrdersModel customerTransferableOrders, CustomerTransferableOrdersExcelExportModel model)
        {
            // Rows 2 and 3 are filled only when IncludeCustomerInfo is set. Orders always start at
            // row 7, so turning the option off leaves rows 2 to 4 empty, though the formatting
            // step still borders them.
            var excelPackage = new OfficeOpenXml.ExcelPackage();
            var worksheet = excelPackage.Workbook.Worksheets.Add("Đơn hàng nợ cước");

            // Thêm header công ty
            AddCompanyHeaderForOrders(worksheet);

            // Thông tin khách hàng (nếu cần)
            if (model.IncludeCustomerInfo)
            {
                 // The total is the sum of each order's transfer fee, so fees of 20000, 15000 and
                 // 0 give 35000. Orders.Count is passed as the order count.
                 var totalAmount = customerTransferableOrders.Orders.Sum(o => o.TransferFeeAmount);
                 AddCustomerInfo(worksheet, customerTransferableOrders.Customer, customerTransferableOrders.Orders.Count, totalAmount);
            }

            // Danh sách đơn hàng nợ cước
            AddTransferableOrdersDetail(worksheet, customerTransferableOrders.Orders, model);

            // Định dạng worksheet
            FormatCustomerTransferableOrdersWorksheet(worksheet, customerTransferableOrders.Orders.Count, model);

            // The work is synchronous and is returned as a completed task.
            return Task.FromResult(excelPackage);
        }

        /// <summary>
        /// Thêm header công ty cho danh sách đơn hàng
        /// </summary>
        private void AddCompanyHeaderForOrders(OfficeOpenXml.ExcelWorksheet worksheet)
        {
            // Header công ty
            var companyHeaderCell = worksheet.Cells[1, 1];
            // The layout matches AddCompanyHeader, with the same merges, logo placement and
            // rich-text runs; only the title text differs. A change to one header should usually
            // be made in the other.
            worksheet.Cells[1, 1, 1, 2].Merge = true;
            companyHeaderCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            companyHeaderCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;

            // Thêm logo
            var logoPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images", "logo.svg");
            if (File.Exists(logoPath))
            {
                // The logo is embedded only if the image file exists, exactly as in the bill
                // header.
                var logo = worksheet.Drawings.AddPicture("Logo", new FileInfo(logoPath), OfficeOpenXml.Drawing.PictureLocation.Embed);
                logo.SetPosition(0, 5, 0, 100); // Row 0 (offset 5), Column 0 (offset 100)
                logo.SetSize(110, 40); // Width: 110, Height: 40
            }

            // Tên công ty
            var companyNameRange = companyHeaderCell.RichText.Add("\n\nCÔNG TY TNHH GIAO HÀNG MẪU", false);
            companyNameRange.Bold = true;
            companyNameRange.Size = 14;

            // Thông tin liên hệ
            var websiteRange = companyHeaderCell.RichText.Add("\nWebsite: https://company.example", false);
            websiteRange.Bold = false;
            websiteRange.Size = 10;

            var hotlineRange = companyHeaderCell.RichText.Add("\nHotline: 1900.000.000", false);
            hotlineRange.Bold = false;
            hotlineRange.Size = 10;

            // Tiêu đề chính
            var titleCell = worksheet.Cells[1, 3];
            worksheet.Cells[1, 3, 1, 5].Merge = true;
            // This title is the only difference from the bill detail header.
            titleCell.Value = "PHIẾU TỔNG HỢP CÔNG NỢ"; 
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Size = 16;
            titleCell.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
        }

        /// <summary>
        /// Thêm thông tin khách hàng cho danh sách đơn hàng
        /// </summary>
        private void AddCustomerInfo(OfficeOpenXml.ExcelWorksheet worksheet, CustomerInfoModel customer, int orderCount, decimal totalAmount)
        {
            // Customer cells: the name label is in A2 with the name in B2, the total label in D2
            // with the amount in E2, and the order count label in D3 with the count in E3.
            worksheet.Cells[2, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            // Khách hàng
            worksheet.Cells[2, 1].Value = "Khách hàng:";
            worksheet.Cells[2, 2].Value = customer.FullName;

            // Tổng cước phí
            worksheet.Cells[2, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[2, 4].Value = "Tổng cước phí:";
            worksheet.Cells[2, 5].Value = totalAmount;
            // The same currency display format as the bill total, applied to the summed fees.
            worksheet.Cells[2, 5].Style.Numberformat.Format = "#,##0 ₫";

            worksheet.Cells[3, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[3, 4].Value = "Số lượng đơn hàng:";
            // The count is written as a plain number with no format.
            worksheet.Cells[3, 5].Value = orderCount;
        }

        /// <summary>
        /// Thêm danh sách đơn hàng chi tiết
        /// </summary>
        private void AddTransferableOrdersDetail(OfficeOpenXml.ExcelWorksheet worksheet, List<TransferPaymentBillOrderItem> orders, CustomerTransferableOrdersExcelExportModel model)
        {
            // Mã đơn hàng
            worksheet.Cells[5, 1].Value = "DANH SÁCH ĐƠN HÀNG";
            // The section title and the header row follow the bill detail sheet, so the shared
            // formatting method's fixed rows 5 and 6 line up.
            worksheet.Cells[5, 1,5, 5].Merge = true;
            worksheet.Cells[5, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
            worksheet.Cells[5, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            worksheet.Cells[5, 1].Style.Font.Bold = true;
            worksheet.Cells[5, 1].Style.Font.Size = 14;
            worksheet.Cells[5, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
            
            // Mã đơn hàng
            worksheet.Cells[6, 1].Value = "Mã đơn hàng & Ngày tạo";
            worksheet.Cells[6, 1].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 1].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin người gửi
            worksheet.Cells[6, 2].Value = "Người gửi";
            worksheet.Cells[6, 2].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 2].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin người nhận
            worksheet.Cells[6, 3].Value = "Người nhận";
            worksheet.Cells[6, 3].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 3].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin sản phẩm
            worksheet.Cells[6, 4].Value = "Sản phẩm";
            worksheet.Cells[6, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 4].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // Thông tin cước phí
            worksheet.Cells[6, 5].Value = "Cước phí";
            worksheet.Cells[6, 5].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
            worksheet.Cells[6, 5].Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center; 

            // One row per order item from row 7. Items are not filtered, so the number of rows
            // always equals orders.Count.
            var currentRow = 7;
            if (orders != null && orders.Any())
            {
                foreach (var orderItem in orders)
                {
                    // Mã đơn hàng với ngày tạo
                    var orderCell = worksheet.Cells[currentRow, 1];
                    orderCell.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    
                    // Tạo rich text cho mã đơn hàng và ngày tạo
                    var orderCodeRange = orderCell.RichText.Add($"{orderItem.OrderCode ?? ""}", false);
                    orderCodeRange.Bold = true;
                    orderCodeRange.Size = 11;
                    
                    // The time uses the same "dd/MM/yyyy HH:mm" pattern as the list export.
                    var orderDateRange = orderCell.RichText.Add($"\n{orderItem.OrderCreatedTime:dd/MM/yyyy HH:mm}", false);
                    orderDateRange.Bold = false;
                    orderDateRange.Size = 9;
                    orderDateRange.Italic = true;
                    
                    // Thông tin người gửi
                    var senderInfo = $"{orderItem.SenderName}\n{orderItem.SenderPhone}\n{orderItem.SenderAddress}";
                    worksheet.Cells[currentRow, 2].Value = senderInfo;
                    worksheet.Cells[currentRow, 2].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                    
                    // Thông tin người nhận
                    var receiverInfo = $"{orderItem.ReceiverName}\n{orderItem.ReceiverPhone}\n{orderItem.ReceiverAddress}";
                    worksheet.Cells[currentRow, 3].Value = receiverInfo;
                    worksheet.Cells[currentRow, 3].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                    
                    // Thông tin sản phẩm
                    worksheet.Cells[currentRow, 4].Value = orderItem.ProductInfo ?? "";
                    worksheet.Cells[currentRow, 4].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center; 
                    
                    // Chi phí tài chính
                    worksheet.Cells[currentRow, 5].Value = orderItem.TransferFeeAmount;
                    worksheet.Cells[currentRow, 5].Style.Numberformat.Format = "#,##0 ₫";
                    worksheet.Cells[currentRow, 5].Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    
                    currentRow++;
                }
            }
        }

        /// <summary>
        /// Định dạng worksheet cho danh sách đơn hàng
        /// </summary>
        private void FormatCustomerTransferableOrdersWorksheet(OfficeOpenXml.ExcelWorksheet worksheet, int orderCount, CustomerTransferableOrdersExcelExportModel model)
        {
            // Thiết lập chiều cao cho hàng header công ty để chứa logo
            worksheet.Row(1).Height = 95;

            // Thêm border cho header công ty
            var companyHeaderRange = worksheet.Cells[1, 1, 1, 5];
            companyHeaderRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            companyHeaderRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

            // Thêm border cho thông tin khách hàng (hàng 2-4)
            var customerInfoRange = worksheet.Cells[2, 1, 4, 5];
            customerInfoRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            customerInfoRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            customerInfoRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            customerInfoRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;

            // Tô màu header cho danh sách đơn hàng (hàng headers)
            var orderHeaderRange = worksheet.Cells[6, 1, 6, 5];
            orderHeaderRange.Style.Font.Bold = true;
            orderHeaderRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
            // The solid pattern is set on the line before this one, which EPPlus requires before a
            // background colour can be set.
            orderHeaderRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
            orderHeaderRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
            orderHeaderRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;

            // Thiết lập wrap text
            var dataRange = worksheet.Cells[worksheet.Dimension.Address];
            dataRange.Style.WrapText = true;

            // Thiết lập chiều rộng cho từng loại cột trong danh sách đơn hàng
            worksheet.Column(1).Width = 15; // Mã đơn hàng
            worksheet.Column(2).Width = 35; // Người gửi
            worksheet.Column(3).Width = 35; // Người nhận  
            worksheet.Column(4).Width = 30; // Sản phẩm
            worksheet.Column(5).Width = 25; // Cước phí

            // Thêm chiều cao cho dòng đầu tiên (hàng 5)
            worksheet.Row(5).Height = 40; // Chiều cao 40
            worksheet.Row(6).Height = 30; // Chiều cao 30
            
            // With no orders the last used row is 6 or less, so the row-height loop and the
            // order-table border are skipped.
            var lastRow = worksheet.Dimension?.End.Row ?? 6;
            if (lastRow > 6)
            {
                // Thiết lập chiều cao mặc định cho các hàng dữ liệu (bắt đầu từ hàng 7)
                for (int row = 7; row <= lastRow; row++)
                {
                    worksheet.Row(row).Height = 60; // Chiều cao 60 cho hàng dữ liệu
                }
                // Thêm border cho danh sách đơn hàng (từ hàng header 6 đến hết)
                var orderListRange = worksheet.Cells[6, 1, lastRow, 5];
                orderListRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                orderListRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                orderListRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                orderListRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }
        }
    }
}

/*
 * Builds Excel workbooks with EPPlus for customer reconciliation slips and saves them through the
 * Excel file service, returning a result that carries the file path, URL, size and record count.
 * All three public exports follow the same steps: validate the model, load the data, build an
 * ExcelPackage, save it, and copy the save outcome into the result. Any exception along the way
 * becomes an error result. The slip-list export narrows slips to what the visibility resolver
 * allows and to the model's optional filters, then writes one row per slip. The single-slip and
 * reconciliable-orders exports lay out a fixed form: company header in row 1, summary in rows 4–6,
 * table title in row 7, table header in row 8 and data from row 9. The formatting methods depend
 * on those row positions.
 */
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using System.Drawing;
using System.IO;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

/// <summary>
/// Holds no state besides the injected dependencies, and each export builds its own package, so
/// calls on one instance do not affect each other.
/// </summary>
public class CustomerReconciliationSlipExcelService : ICustomerReconciliationSlipExcelService
{
    private readonly IRepository<CustomerReconciliationSlip> _slipRepository;
    private readonly IRepository<CustomerReconciliationSlipDetail> _detailRepository;
    private readonly IRepository<Lada.Framework.Data.Domains.Crm.Customer> _customerRepository;
    private readonly IRepository<Lada.Framework.Data.Domains.Orders.Order> _orderRepository;
    /// <summary>
    /// Persists a finished package under a category folder and reports the saved name, path, URL
    /// and size back to the export methods.
    /// </summary>
    private readonly IExcelFileService _excelFileService;
    /// <summary>
    /// Supplies the reconciliable order items for a customer and user, already flattened into
    /// display fields such as sender, receiver and product text.
    /// </summary>
    private readonly ICustomerReconciliationSlipService _customerReconciliationSlipService;
    /// <summary>
    /// Decides which slips the slip-list export may include for a given user; it is consulted
    /// before any user-supplied filter is applied.
    /// </summary>
    private readonly IReconciliationVisibilityResolver _visibilityResolver;

    public CustomerReconciliationSlipExcelService(
        IRepository<CustomerReconciliationSlip> slipRepository,
        IRepository<CustomerReconciliationSlipDetail> detailRepository,
        IRepository<Lada.Framework.Data.Domains.Crm.Customer> customerRepository,
        IRepository<Lada.Framework.Data.Domains.Orders.Order> orderRepository,
        IExcelFileService excelFileService,
        ICustomerReconciliationSlipService customerReconciliationSlipService,
        IReconciliationVisibilityResolver visibilityResolver)
    {
        _slipRepository = slipRepository;
        _detailRepository = detailRepository;
        _customerRepository = customerRepository;
        _orderRepository = orderRepository;
        _excelFileService = excelFileService;
        _customerReconciliationSlipService = customerReconciliationSlipService;
        _visibilityResolver = visibilityResolver;
    }

    /// <summary>
    /// Exports every visible slip that matches the model's filters into one sheet. TotalRecords is
    /// the number of slips, not the number of orders inside them.
    /// </summary>
    public async Task<CustomerReconciliationSlipExcelExportResult> ExportCustomerReconciliationSlipsAsync(int userId, CustomerReconciliationSlipExcelExportModel model)
    {
        // The start time is stamped before validation, so it is set on every returned result,
        // including early validation failures.
        var result = new CustomerReconciliationSlipExcelExportResult
        {
            ProcessStartTime = DateTimeOffset.Now
        };

        try
        {
            // Validation messages are joined with "; ", so two errors "a" and "b" become "a; b".
            // This early return skips the ProcessEndTime assignment at the bottom of the method.
            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                result.Result = Lada.Framework.DTO.Result.Validate;
                result.Message = string.Join("; ", validationErrors);
                return result;
            }

            // The visibility filter is applied inside the load, so an empty visibility produces an
            // empty list and still yields a saved workbook with only the header row.
            var slips = await GetSlipsDataAsync(userId, model);

            // The using declaration disposes the package when the method leaves, so the save below
            // must finish inside this scope while the package is still alive.
            using var package = await CreateSlipsExcelPackageAsync(slips, model);

            // A default name is used only when FileName is null or empty; a whitespace-only name
            // is passed on unchanged.
            var fileName = string.IsNullOrEmpty(model.FileName)
                ? $"DanhSachPhieuDoiSoatKhachHang"
                : model.FileName;

            // The third argument is the category folder shared with the single-slip export, so
            // both kinds of file land under the same category.
            var saveResult = await _excelFileService.SaveExcelFileAsync(
                package,
                fileName,
                "customer-reconciliation-slips",
                model.FolderPath);

            if (saveResult.Result == Lada.Framework.DTO.Result.Success)
            {
                result.FilePath = saveResult.FilePath;
                result.FileName = saveResult.SavedFileName;
                result.DownloadUrl = saveResult.FileUrl;
                result.FileSize = saveResult.FileSize;
                // Counts the loaded slips after filtering, which is the same count as the data
                // rows written to the sheet.
                result.TotalRecords = slips.Count;
                result.Result = Lada.Framework.DTO.Result.Success;
                result.Message = "Xuất file Excel thành công";
            }
            else
            {
                // When saving fails, the save service's own Result and Message are passed through
                // unchanged rather than replaced with a generic error.
                result.Result = saveResult.Result;
                result.Message = saveResult.Message;
            }
        }
        catch (Exception ex)
        {
            // Any exception from loading, building or saving ends up here, with its message
            // appended to a fixed prefix; the stack trace is not kept.
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
        }

        // End time is set for both success and caught failures, but not on the validation returns
        // above.
        result.ProcessEndTime = DateTimeOffset.Now;
        return result;
    }

    /// <summary>
    /// Exports one slip as a form-style sheet, with optional order rows. The slip is looked up by
    /// id alone; this path does not consult the visibility resolver.
    /// </summary>
    public async Task<CustomerReconciliationSlipExcelExportResult> ExportCustomerReconciliationSlipDetailAsync(int slipId, CustomerReconciliationSlipExcelExportModel model)
    {
        var result = new CustomerReconciliationSlipExcelExportResult
        {
            ProcessStartTime = DateTimeOffset.Now
        };

        try
        {
            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                result.Result = Lada.Framework.DTO.Result.Validate;
                result.Message = string.Join("; ", validationErrors);
                return result;
            }

            // Loads the slip with its customer, its details' orders (addresses, packages, finance)
            // and its logs, because the sheet builders read these navigation properties.
            var slip = await GetSlipDetailDataAsync(slipId);
            // A missing slip is reported as a validation result, not as an error, and no file is
            // written.
            if (slip == null)
            {
                result.Result = Lada.Framework.DTO.Result.Validate;
                result.Message = "Không tìm thấy phiếu đối soát";
                return result;
            }

            using var package = await CreateSlipDetailExcelPackageAsync(slip, model);

            // The default name includes the slip id, so slip 42 produces "…_42" and exports of
            // different slips get different base names.
            var fileName = string.IsNullOrEmpty(model.FileName)
                ? $"ChiTietPhieuDoiSoatKhachHang_{slipId}"
                : model.FileName;

            var saveResult = await _excelFileService.SaveExcelFileAsync(
                package,
                fileName,
                "customer-reconciliation-slips",
                model.FolderPath);

            if (saveResult.Result == Lada.Framework.DTO.Result.Success)
            {
                result.FilePath = saveResult.FilePath;
                result.FileName = saveResult.SavedFileName;
                result.DownloadUrl = saveResult.FileUrl;
                result.FileSize = saveResult.FileSize;
                // Always one record, because this export covers exactly one slip whatever the
                // number of its details.
                result.TotalRecords = 1;
                result.Result = Lada.Framework.DTO.Result.Success;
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
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
        }

        result.ProcessEndTime = DateTimeOffset.Now;
        return result;
    }

    /// <summary>
    /// Exports a customer's orders that are ready for reconciliation, as the service reports them
    /// for this user, in the same form layout as a single slip.
    /// </summary>
    public async Task<CustomerReconciliationSlipExcelExportResult> ExportReconciliableOrdersAsync(
        int customerId,
        int userId,
        CustomerReconciliationSlipExcelExportModel model)
    {
        var result = new CustomerReconciliationSlipExcelExportResult
        {
            ProcessStartTime = DateTimeOffset.Now
        };

        try
        {
            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                result.Result = Lada.Framework.DTO.Result.Validate;
                result.Message = string.Join("; ", validationErrors);
                return result;
            }

            // The order list is checked before the customer is looked up. If there are no orders,
            // that message is returned even when the customer id does not exist.
            var orders = await _customerReconciliationSlipService.GetReconciliableOrdersAsync(customerId, userId);
            if (orders == null || !orders.Any())
            {
                result.Result = Lada.Framework.DTO.Result.Validate;
                result.Message = "Không có đơn hàng nào cần đối soát";
                return result;
            }

            // The customer entity is needed for the header block (code and name); the order items
            // alone do not carry it.
            var customer = await _customerRepository.GetByIdAsync(customerId);
            if (customer == null)
            {
                result.Result = Lada.Framework.DTO.Result.Validate;
                result.Message = "Không tìm thấy khách hàng";
                return result;
            }

            // The orders are passed in as already fetched, so the sheet shows exactly the list
            // that was checked above.
            using var package = await CreateReconciliableOrdersExcelPackageAsync(customer, orders, model);

            var fileName = string.IsNullOrEmpty(model.FileName)
                ? $"DanhSachDonHangCanDoiSoat_{customerId}"
                : model.FileName;

            var saveResult = await _excelFileService.SaveExcelFileAsync(
                package,
                fileName,
                "reconciliable-orders",
                model.FolderPath);

            if (saveResult.Result == Lada.Framework.DTO.Result.Success)
            {
                result.FilePath = saveResult.FilePath;
                result.FileName = saveResult.SavedFileName;
                result.DownloadUrl = saveResult.FileUrl;
                result.FileSize = saveResult.FileSize;
                // Counts the order items returned by the service, whether or not
                // IncludeOrderDetails caused them to be written as table rows.
                result.TotalRecords = orders.Count;
                result.Result = Lada.Framework.DTO.Result.Success;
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
            result.Result = Lada.Framework.DTO.Result.Error;
            result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
        }

        result.ProcessEndTime = DateTimeOffset.Now;
        return result;
    }

    /// <summary>
    /// Builds one EF query that loads customer, details and each detail's order, then narrows it.
    /// Visibility is applied first, then the model's filters. Results are newest first by
    /// CreatedTime.
    /// </summary>
    private async Task<List<CustomerReconciliationSlip>> GetSlipsDataAsync(int userId, CustomerReconciliationSlipExcelExportModel model)
    {
        // Details and their orders are eagerly loaded because FillSlipsData counts Details for the
        // order-count column.
        var query = _slipRepository.Query()
            .Include(s => s.Customer)
            .Include(s => s.Details)
            .ThenInclude(d => d.Order)
            .AsQueryable();

        // Visibility (giữ query gốc trước khi áp filter người dùng).
        var visibility = await _visibilityResolver.ResolveAsync(userId);
        // An unrestricted visibility skips the filter entirely, so such a user sees every slip
        // that matches the model filters.
        if (!visibility.Unrestricted)
        {
            // An empty restricted visibility returns at once without querying, since no slip could
            // match an empty id set.
            if (visibility.IsEmpty)
            {
                return new List<CustomerReconciliationSlip>();
            }

            // The ids are copied into a list so EF can translate Contains into an IN clause over
            // fixed values.
            var visibleIds = visibility.VisibleStaffIds.ToList();
            // A slip is visible if its creator is in the set, if the customer's manager is in the
            // set, or if any non-deleted co-manager of the customer is in the set; any one of
            // these is enough.
            query = query.Where(s =>
                visibleIds.Contains(s.CreatedBy) ||
                visibleIds.Contains(s.Customer.ManagerId) ||
                s.Customer.CoManagers.Any(cm => visibleIds.Contains(cm.UserId) && !cm.IsDeleted));
        }

        // An empty id list is treated like no list, so it does not filter everything out.
        if (model.CustomerReconciliationSlipIds != null && model.CustomerReconciliationSlipIds.Any())
        {
            query = query.Where(s => model.CustomerReconciliationSlipIds.Contains(s.Id));
        }

        // Both date bounds are inclusive and are compared against CreatedTime exactly as given,
        // time of day included.
        if (model.FromDate.HasValue)
        {
            query = query.Where(s => s.CreatedTime >= model.FromDate.Value);
        }

        if (model.ToDate.HasValue)
        {
            query = query.Where(s => s.CreatedTime <= model.ToDate.Value);
        }

        if (model.CustomerId.HasValue)
        {
            query = query.Where(s => s.CustomerId == model.CustomerId.Value);
        }

        if (model.Status.HasValue)
        {
            // Status and Type arrive as ints, so the enum columns are cast to int for the
            // comparison.
            query = query.Where(s => (int)s.Status == model.Status.Value);
        }

        if (model.Type.HasValue)
        {
            query = query.Where(s => (int)s.Type == model.Type.Value);
        }

        // Sorting is done in the query before materialising, so the row order and the STT
        // numbering follow newest-first.
        return await query.OrderByDescending(s => s.CreatedTime).ToListAsync();
    }

    /// <summary>
    /// Each ThenInclude chain loads one branch under Order, so Details→Order is repeated three
    /// times to bring in Addresses, Packages and OrderFin together. It returns null when no slip
    /// has this id.
    /// </summary>
    private async Task<CustomerReconciliationSlip?> GetSlipDetailDataAsync(int slipId)
    {
        return await _slipRepository.Query()
            .Include(s => s.Customer)
            .Include(s => s.Details)
                .ThenInclude(d => d.Order)
                    .ThenInclude(o => o.Addresses)
            .Include(s => s.Details)
                .ThenInclude(d => d.Order)
                    .ThenInclude(o => o.Packages)
            .Include(s => s.Details)
                .ThenInclude(d => d.Order)
                    .ThenInclude(o => o.OrderFin)
            .Include(s => s.Logs)
            .FirstOrDefaultAsync(s => s.Id == slipId);
    }

    /// <summary>
    /// Header, data and formatting are applied in this order because the formatter auto-fits
    /// columns and needs the data already in the cells. The work is synchronous and is only wrapped
    /// in a completed task.
    /// </summary>
    private Task<ExcelPackage> CreateSlipsExcelPackageAsync(List<CustomerReconciliationSlip> slips, CustomerReconciliationSlipExcelExportModel model)
    {
        var package = new ExcelPackage();
        // The sheet is created in a new package that the caller owns and disposes after saving.
        var worksheet = package.Workbook.Worksheets.Add("Danh sách phiếu đối soát");

        // Tạo header
        SetupSlipsHeaders(worksheet);

        FillSlipsData(worksheet, slips);
        // The slip count tells the formatter how far down the borders must reach: header row plus
        // one row per slip.
        FormatSlipsWorksheet(worksheet, slips.Count);

        return Task.FromResult(package);
    }

    /// <summary>
    /// Lays out header, summary, optional table and then formatting. The formatter must run last
    /// because it reads the sheet's used range to size and border the data rows.
    /// </summary>
    private Task<ExcelPackage> CreateSlipDetailExcelPackageAsync(CustomerReconciliationSlip slip, CustomerReconciliationSlipExcelExportModel model)
    {
        var package = new ExcelPackage();
        var worksheet = package.Workbook.Worksheets.Add("Phiếu đối soát chi tiết");

        // Thêm logo và thông tin công ty
        AddCompanyHeader(worksheet);
        
        // Thông tin khách hàng và phiếu
        AddSlipGeneralInfo(worksheet, slip);
        
        // Chi tiết đơn hàng (nếu có)
        if (model.IncludeOrderDetails)
        {
            // When IncludeOrderDetails is false, rows 7 onward stay empty; the formatter still
            // styles row 8 as a table header.
            AddSlipOrdersDetail(worksheet, slip);
        }

        // Định dạng
        FormatSlipDetailWorksheet(worksheet);

        return Task.FromResult(package);
    }

    /// <summary>
    /// Fills row 1 for both form-style exports. A1:B1 holds the optional logo and the company text,
    /// and C1:E1 holds a centred title that callers may overwrite afterwards.
    /// </summary>
    private void AddCompanyHeader(ExcelWorksheet worksheet)
    {
        var logoRange = worksheet.Cells[1, 1]; // Ô A1 để đặt logo và thông tin (merge A1:B1)
        // Merging makes A1's text and alignment span columns A and B; the rich text below is
        // written to A1, which is the anchor of the merge.
        worksheet.Cells[1, 1, 1, 2].Merge = true;
        logoRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        logoRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

        // Thêm Logo
        var logoPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images", "logo.svg");
        // The logo is read from wwwroot/images under the current working directory, and it is
        // skipped silently when the file is absent, leaving only the text.
        if (System.IO.File.Exists(logoPath))
        {
            // Embed stores the image inside the workbook, so the saved file does not depend on the
            // logo path afterwards.
            var picture = worksheet.Drawings.AddPicture("Logo", new FileInfo(logoPath), OfficeOpenXml.Drawing.PictureLocation.Embed);
            // Per EPPlus's argument order, this places the picture at row 0 with a 5-pixel offset
            // and column 0 with a 100-pixel offset, then fixes it at 110×40 pixels.
            picture.SetPosition(0, 5, 0, 100); // Điều chỉnh vị trí logo
            picture.SetSize(110, 40); // Kích thước logo
        }
        
        // Thêm tên công ty dưới logo
        var nameRichText = logoRange.RichText.Add("\n\nCÔNG TY TNHH GIAO HÀNG MẪU");
        // The two leading newlines push the company name below the logo area. Line breaks in the
        // cell only show because the formatter later turns on WrapText for the whole used range.
        nameRichText.Bold = true;
        nameRichText.Size = 14;

        // Thêm Website và Hotline
        var webRichText = logoRange.RichText.Add("\nWebsite: https://www.company.example");
        webRichText.Bold = false;
        webRichText.Size = 10;
        
        var hotlineRichText = logoRange.RichText.Add("\nHotline: 1900.000.000");
        hotlineRichText.Bold = false;
        hotlineRichText.Size = 10;

        // Chữ PHIẾU ĐỐI SOÁT ở giữa
        var titleRange = worksheet.Cells[1, 3];
        // C1:E1 is merged so the title centres across the three right-hand columns; C1 is the cell
        // that holds the value.
        worksheet.Cells[1, 3, 1, 5].Merge = true;
        titleRange.Value = "PHIẾU ĐỐI SOÁT";
        titleRange.Style.Font.Bold = true;
        titleRange.Style.Font.Size = 16;
        titleRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        titleRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
    }

    /// <summary>
    /// Writes a two-column summary starting at row 4: code and customer on the left (A/B), totals
    /// on the right (D/E). The right column restarts at row 4, so the two sides share rows.
    /// </summary>
    private void AddSlipGeneralInfo(ExcelWorksheet worksheet, CustomerReconciliationSlip slip)
    {
        // Starting at row 4 leaves rows 2–3 blank between the header and the summary; the
        // formatter borders rows 2–6 as one block.
        int row = 4; // Bắt đầu thông tin từ dòng 4

        // Cột Trái
        worksheet.Cells[row, 1].Value = "Mã phiếu:";
        worksheet.Cells[row, 1].Style.Font.Bold = true;
        worksheet.Cells[row, 2, row, 2].Merge = true;
        worksheet.Cells[row, 2].Value = slip.Code;
        row++;

        worksheet.Cells[row, 1].Value = "Khách hàng:";
        worksheet.Cells[row, 1].Style.Font.Bold = true;
        worksheet.Cells[row, 2, row, 2].Merge = true;
        worksheet.Cells[row, 2].Value = slip.Customer?.FullName ?? "";
        row++;

        // The offset row is written only when the amount is non-zero, which places it at row 6 on
        // the left. The label changes for a Cancelled slip.
        if (slip.ReturnFeeDebtOffsetAmount != 0)
        {
            // Đơn hoàn đã cấn nợ trừ vào số tiền cần thanh toán
            worksheet.Cells[row, 1].Value = slip.Status == CustomerReconciliationSlipStatus.Cancelled
                ? "Cấn nợ cước đơn hoàn (đã trả lại — phiếu bị từ chối):"
                : "Cấn nợ cước đơn hoàn:";
            worksheet.Cells[row, 1].Style.Font.Bold = true;
            worksheet.Cells[row, 2].Value = slip.ReturnFeeDebtOffsetAmount;
            // "#,##0 ₫" shows thousands grouping with no decimals, so 1500000 is displayed as
            // "1,500,000 ₫" while the cell keeps its numeric value.
            worksheet.Cells[row, 2].Style.Numberformat.Format = "#,##0 ₫";
            worksheet.Cells[row, 2].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
            row++;
        }

        // Cột Phải
        row = 4; // Reset lại row cho cột phải

        // Right column row 4: the three amounts fill D4:E6, so the summary never goes past row 6
        // and cannot collide with the table title at row 7.
        worksheet.Cells[row, 4].Value = "Tổng tiền thu hộ:";
        worksheet.Cells[row, 4].Style.Font.Bold = true;
        worksheet.Cells[row, 5].Value = slip.TotalCodAmount;
        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0 ₫";
        worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        row++;

        worksheet.Cells[row, 4].Value = "Tổng cước phí:";
        worksheet.Cells[row, 4].Style.Font.Bold = true;
        worksheet.Cells[row, 5].Value = slip.TotalFeeAmount;
        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0 ₫";
        worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        row++;

        // Refund slips get a different label for the final amount; every other type uses the
        // payment label.
        string finalAmountLabel = slip.Type == CustomerReconciliationSlipType.Refund 
            ? "Số tiền thực nhận:" 
            : "Số tiền cần thanh toán:";

        worksheet.Cells[row, 4].Value = finalAmountLabel;
        worksheet.Cells[row, 4].Style.Font.Bold = true;

        // FinalAmount is taken from the slip as stored, not recomputed from the two totals shown
        // above it.
        worksheet.Cells[row, 5].Value = slip.FinalAmount;
        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0 ₫";
        worksheet.Cells[row, 5].Style.Font.Bold = true;
        worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
    }

    /// <summary>
    /// Writes the order table for one slip: title in row 7, header in row 8, and one row per detail
    /// from row 9. Each detail's numbers come from the detail, not from its order.
    /// </summary>
    private void AddSlipOrdersDetail(ExcelWorksheet worksheet, CustomerReconciliationSlip slip)
    {
        int startRow = 7;
        
        // Tiêu đề bảng
        worksheet.Cells[startRow, 1].Value = "DANH SÁCH ĐƠN HÀNG";
        // The title is merged across A7:E7 to match the five table columns that follow.
        worksheet.Cells[startRow, 1, startRow, 5].Merge = true; // Merge A7:E7
        worksheet.Cells[startRow, 1].Style.Font.Bold = true;
        worksheet.Cells[startRow, 1].Style.Font.Size = 14;
        worksheet.Cells[startRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

        int headerRow = startRow + 1;
        
        // Headers của bảng danh sách đơn hàng
        worksheet.Cells[headerRow, 1].Value = "Mã đơn hàng";
        worksheet.Cells[headerRow, 2].Value = "Địa chỉ gửi";
        worksheet.Cells[headerRow, 3].Value = "Địa chỉ nhận";
        worksheet.Cells[headerRow, 4].Value = "Sản phẩm";
        worksheet.Cells[headerRow, 5].Value = "Tài chính";

        // The header is styled here and again by FormatSlipDetailWorksheet; both target row 8, so
        // moving the table means changing both places.
        var range = worksheet.Cells[headerRow, 1, headerRow, 5];
        range.Style.Font.Bold = true;
        range.Style.Font.Color.SetColor(Color.White);
        range.Style.Fill.PatternType = ExcelFillStyle.Solid;
        range.Style.Fill.BackgroundColor.SetColor(Color.Red); // Nền đỏ
        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        
        range.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        range.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        range.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

        int dataRow = headerRow + 1;
        // With no details, only the title and header are written and the formatter sees no rows
        // past 8.
        if (slip.Details != null && slip.Details.Any())
        {
            foreach (var detail in slip.Details)
            {
                var order = detail.Order;
                
                // Cột A: Mã đơn hàng
                worksheet.Cells[dataRow, 1].Value = order?.Code ?? "";
                worksheet.Cells[dataRow, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột B: Tên - SĐT - Địa chỉ Gửi
                var senderAddress = order?.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Pickup);
                // The sender is the first Pickup address. When none exists the cell stays empty,
                // but its wrap and alignment styles are still set so the row looks uniform.
                if (senderAddress != null)
                {
                    string addressText = $"{senderAddress.Name}\n{senderAddress.PhoneNumber1}\n{senderAddress.Address1}";
                    worksheet.Cells[dataRow, 2].Value = addressText;
                }
                // WrapText makes the embedded newlines show as separate lines for name, phone and
                // address.
                worksheet.Cells[dataRow, 2].Style.WrapText = true;
                worksheet.Cells[dataRow, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột C: Tên - SĐT - Địa chỉ Nhận
                var receiverAddress = order?.Addresses?.FirstOrDefault(a => a.AddressType == Lada.Framework.Data.Enums.AddressType.Delivery);
                // The receiver is the first Delivery address; a missing one leaves column C blank
                // in the same way.
                if (receiverAddress != null)
                {
                    string addressText = $"{receiverAddress.Name}\n{receiverAddress.PhoneNumber1}\n{receiverAddress.Address1}";
                    worksheet.Cells[dataRow, 3].Value = addressText;
                }
                worksheet.Cells[dataRow, 3].Style.WrapText = true;
                worksheet.Cells[dataRow, 3].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột D: Sản phẩm
                if (order?.Packages != null && order.Packages.Any())
                {
                    // Each package becomes one line, for example quantity 2, name "Box" and weight
                    // 500 give "2 kiện Box - 500g". The weight is printed as stored, followed by
                    // "g".
                    string products = string.Join("\n", order.Packages.Select(p => $"{p.Quantity} kiện {p.Name} - {p.Weight}g"));
                    worksheet.Cells[dataRow, 4].Value = products;
                }
                worksheet.Cells[dataRow, 4].Style.WrapText = true;
                worksheet.Cells[dataRow, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột E: Tài chính
                string finData = $"Thu hộ: {detail.AppliedCodAmount:#,##0}\n" +
                                 $"Cước phí: {detail.AppliedFeeAmount:#,##0}\n";
                
                // The return-fee offset line is added only when non-zero, so most rows have three
                // lines and offset rows have four.
                if (detail.ReturnFeeDebtOffsetAmount != 0)
                {
                    finData += $"Cấn nợ cước đơn hoàn: {detail.ReturnFeeDebtOffsetAmount:#,##0}\n";
                }
                
                // Interpolated "#,##0" formatting uses the current culture's group separator, so
                // 200000 may render as "200,000" or "200.000" depending on the server culture.
                finData += $"Thực nhận: {detail.NetAmount:#,##0}";
                
                worksheet.Cells[dataRow, 5].Value = finData;
                worksheet.Cells[dataRow, 5].Style.WrapText = true;
                worksheet.Cells[dataRow, 5].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Border cho dòng dữ liệu
                for (int col = 1; col <= 5; col++)
                {
                    // Borders are applied cell by cell for this row. The formatter later also
                    // borders the whole block from row 8 down.
                    worksheet.Cells[dataRow, col].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    worksheet.Cells[dataRow, col].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    worksheet.Cells[dataRow, col].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    worksheet.Cells[dataRow, col].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }
                
                dataRow++;
            }
        }
    }

    /// <summary>
    /// Applies row heights, column widths, borders and header colours to the form layout. It
    /// assumes the fixed rows from the header, summary and table builders and must run after them.
    /// </summary>
    private void FormatSlipDetailWorksheet(ExcelWorksheet worksheet)
    {
        // Chiều cao dòng tiêu đề file (Logo)
        worksheet.Row(1).Height = 95; // Chiều cao xíu để chứa hình logo và chữ
        
        // Viền cho thông tin phiếu A1:E6 (Dòng 1 đến 6)
        var rangeHeader = worksheet.Cells[1, 1, 1, 5];
        // Row 1 gets its own bordered block because it is taller than the rest and holds the
        // merged logo and title cells.
        rangeHeader.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        rangeHeader.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        rangeHeader.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        rangeHeader.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        
        // Rows 2–6 are bordered as the summary block, whether or not the optional offset row was
        // written.
        var rangeInfo = worksheet.Cells[2, 1, 6, 5];
        rangeInfo.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        rangeInfo.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        rangeInfo.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        rangeInfo.Style.Border.Right.Style = ExcelBorderStyle.Thin;

        // Tô đậm header bảng danh sách đơn hàng (Dòng 8)
        var rangeTableHeader = worksheet.Cells[8, 1, 8, 5];
        // Row 8 is painted as a table header even when the table was not written, giving a
        // coloured empty row in that case.
        rangeTableHeader.Style.Font.Bold = true;
        rangeTableHeader.Style.Fill.PatternType = ExcelFillStyle.Solid;
        rangeTableHeader.Style.Fill.BackgroundColor.SetColor(Color.Red);
        rangeTableHeader.Style.Font.Color.SetColor(Color.White);
        rangeTableHeader.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

        // Dimension covers every used cell, so WrapText reaches all written values, including the
        // multi-line company text in A1.
        var range = worksheet.Cells[worksheet.Dimension.Address];
        range.Style.WrapText = true;
        
        // Thiết lập độ rộng cột
        worksheet.Column(1).Width = 15; // A
        // Columns B and C are widest because they hold three-line address text; these fixed widths
        // replace auto-fit, which this layout does not use.
        worksheet.Column(2).Width = 35; // B
        worksheet.Column(3).Width = 35; // C
        worksheet.Column(4).Width = 30; // D
        worksheet.Column(5).Width = 25; // E
        
        // Rows 7 and 8 are given fixed heights for the larger title font and the header text.
        worksheet.Row(7).Height = 40; // Cao hơn cho dòng title bảng (7)
        worksheet.Row(8).Height = 30; // Cao hơn xíu cho header (8)

        // Viền cho phần bảng Danh sách (Dòng 7 là tiêu đề bảng, 8 là header bảng, dòng 9 trở đi là dữ liệu)
        var lastRow = (int?)worksheet.Dimension?.End.Row ?? 8;
        // lastRow falls back to 8 when Dimension is null. Data rows exist only past row 8, so with
        // three details rows 9–11 get height 60 and A8:E11 is bordered.
        if (lastRow > 8)
        {
            // Height 60 fits about three wrapped lines, matching the three-line address and
            // finance cells; longer package lists may be cut off visually.
            for (int i = 9; i <= lastRow; i++) // đặt chiều cao tối thiểu cho dòng dữ liệu
            {
                worksheet.Row(i).Height = 60; 
            }

            // The border block starts at the header row, so header and data form one continuous
            // grid.
            var rangeBorder = worksheet.Cells[8, 1, lastRow, 5];
            rangeBorder.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            rangeBorder.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            rangeBorder.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            rangeBorder.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        }
    }

    /// <summary>
    /// Writes the 13 column titles in row 1. FillSlipsData writes values in the same column order,
    /// and FormatSlipsWorksheet hard-codes 13 columns, so all three must change together.
    /// </summary>
    private void SetupSlipsHeaders(ExcelWorksheet worksheet)
    {
        var headers = new string[]
        {
            "STT", "Mã phiếu", "Khách hàng", "Loại phiếu", "Trạng thái",
            "Tổng COD", "Tổng phí", "Số tiền cuối", "Số đơn hàng",
            "Ngày tạo", "Người tạo", "Ngày hoàn thành", "Ghi chú"
        };

        // Headers go into columns 1–13 because EPPlus cell indices are 1-based.
        for (int i = 0; i < headers.Length; i++)
        {
            worksheet.Cells[1, i + 1].Value = headers[i];
        }
    }

    /// <summary>
    /// Writes one row per slip starting at row 2, directly under the header row.
    /// </summary>
    private void FillSlipsData(ExcelWorksheet worksheet, List<CustomerReconciliationSlip> slips)
    {
        int row = 2;
        foreach (var slip in slips)
        {
            // The row number minus one gives a 1-based sequence number: the first slip at row 2
            // gets 1 and the tenth at row 11 gets 10.
            worksheet.Cells[row, 1].Value = row - 1; // STT
            worksheet.Cells[row, 2].Value = slip.Code;
            worksheet.Cells[row, 3].Value = slip.Customer?.FullName ?? "";
            // Only Refund maps to the payout label; every other type is shown as a collection.
            worksheet.Cells[row, 4].Value = slip.Type == CustomerReconciliationSlipType.Refund ? "Chi tiền" : "Thu tiền";
            worksheet.Cells[row, 5].Value = GetStatusDescription(slip.Status);
            worksheet.Cells[row, 6].Value = slip.TotalCodAmount;
            worksheet.Cells[row, 7].Value = slip.TotalFeeAmount;
            worksheet.Cells[row, 8].Value = slip.FinalAmount;
            worksheet.Cells[row, 9].Value = slip.Details?.Count ?? 0;
            // Dates are stored as text in dd/MM/yyyy HH:mm, so the cells sort as strings; a null
            // time becomes an empty string.
            worksheet.Cells[row, 10].Value = slip.CreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
            worksheet.Cells[row, 11].Value = slip.CreatedByUserName ?? "";
            worksheet.Cells[row, 12].Value = slip.CompletedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
            worksheet.Cells[row, 13].Value = slip.InternalNote ?? "";
            row++;
        }
    }

    /// <summary>
    /// Styles the header row, auto-fits columns to the written content and borders header plus
    /// data. The border reaches row dataRowCount + 1, for example rows 1–4 for three slips or only
    /// row 1 for none.
    /// </summary>
    private void FormatSlipsWorksheet(ExcelWorksheet worksheet, int dataRowCount)
    {
        // Format headers
        var range = worksheet.Cells[1, 1, 1, 13];
        range.Style.Font.Bold = true;
        range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
        range.Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

        // AutoFit columns
        worksheet.Cells.AutoFitColumns();

        // Add borders
        var borderRange = worksheet.Cells[1, 1, dataRowCount + 1, 13];
        // The border range is computed from the count passed in, so it must match the number of
        // rows FillSlipsData wrote.
        borderRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        borderRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        borderRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        borderRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
    }

    /// <summary>
    /// Any status outside the listed ones falls back to the enum member's name, so new statuses
    /// still export without an error.
    /// </summary>
    private string GetStatusDescription(CustomerReconciliationSlipStatus status)
    {
        return status switch
        {
            CustomerReconciliationSlipStatus.Draft => "Nháp",
            CustomerReconciliationSlipStatus.PendingApproval => "Chờ duyệt",
            CustomerReconciliationSlipStatus.Approved => "Đã duyệt",
            CustomerReconciliationSlipStatus.Completed => "Hoàn thành",
            CustomerReconciliationSlipStatus.Cancelled => "Từ chối",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Reuses the slip-form layout for a list of not-yet-reconciled orders. The summary totals are
    /// computed from the items, since there is no slip record.
    /// </summary>
    private Task<ExcelPackage> CreateReconciliableOrdersExcelPackageAsync(
        Lada.Framework.Data.Domains.Crm.Customer customer,
        List<CustomerReconciliationSlipDetailItem> orders,
        CustomerReconciliationSlipExcelExportModel model)
    {
        var package = new ExcelPackage();
        var worksheet = package.Workbook.Worksheets.Add("Danh sách đơn hàng cần đối soát");

        // Thêm logo và thông tin công ty
        AddCompanyHeader(worksheet);
        
        // Thêm tên file
        var titleCell = worksheet.Cells[1, 3];
        // This must come after AddCompanyHeader, because it overwrites the title that method
        // writes into the merged C1 cell.
        titleCell.Value = "DANH SÁCH ĐƠN HÀNG CẦN ĐỐI SOÁT";
        
        // Thông tin khách hàng và phiếu
        AddReconciliableOrdersInfo(worksheet, customer, orders);
        
        // Chi tiết đơn hàng (nếu có)
        if (model.IncludeOrderDetails)
        {
            // As in the single-slip export, the table is written only when requested; the summary
            // totals are shown either way.
            AddReconciliableOrdersTable(worksheet, orders);
        }

        // Định dạng
        FormatReconciliableOrdersWorksheet(worksheet);

        return Task.FromResult(package);
    }

    /// <summary>
    /// Writes the customer code and name on the left and totals summed from the items on the right,
    /// using the same rows 4–6 as the slip summary.
    /// </summary>
    private void AddReconciliableOrdersInfo(ExcelWorksheet worksheet, Lada.Framework.Data.Domains.Crm.Customer customer, List<CustomerReconciliationSlipDetailItem> orders)
    {
        int row = 4; // Bắt đầu thông tin từ dòng 4

        // Cột Trái
        worksheet.Cells[row, 1].Value = "Mã khách hàng:";
        worksheet.Cells[row, 1].Style.Font.Bold = true;
        // The value cells are merged across B:C here, giving the customer fields more width than
        // in the slip summary.
        worksheet.Cells[row, 2, row, 3].Merge = true;
        worksheet.Cells[row, 2].Value = customer.UserName ?? "";
        row++;

        worksheet.Cells[row, 1].Value = "Tên khách hàng:";
        worksheet.Cells[row, 1].Style.Font.Bold = true;
        worksheet.Cells[row, 2, row, 3].Merge = true;
        worksheet.Cells[row, 2].Value = customer.FullName ?? "";

        // Cột Phải
        row = 4; // Reset lại row cho cột phải
        
        // The null-conditional guards give zero totals for a null list, although the export method
        // already returns early on an empty one.
        decimal totalCodAmount = orders?.Sum(x => x.AppliedCodAmount) ?? 0;
        decimal totalFeeAmount = orders?.Sum(x => x.AppliedFeeAmount) ?? 0;
        // The amount due is collected minus fees, for example 500,000 − 45,000 = 455,000; it can
        // be negative when fees exceed collections.
        decimal finalAmount = totalCodAmount - totalFeeAmount;

        worksheet.Cells[row, 4].Value = "Tổng tiền thu hộ:";
        worksheet.Cells[row, 4].Style.Font.Bold = true;
        worksheet.Cells[row, 5].Value = totalCodAmount;
        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0 ₫";
        worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        row++;

        worksheet.Cells[row, 4].Value = "Tổng cước phí:";
        worksheet.Cells[row, 4].Style.Font.Bold = true;
        worksheet.Cells[row, 5].Value = totalFeeAmount;
        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0 ₫";
        worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        row++;

        worksheet.Cells[row, 4].Value = "Số tiền cần thanh toán:";
        worksheet.Cells[row, 4].Style.Font.Bold = true;

        worksheet.Cells[row, 5].Value = finalAmount;
        worksheet.Cells[row, 5].Style.Numberformat.Format = "#,##0 ₫";
        worksheet.Cells[row, 5].Style.Font.Bold = true;
        worksheet.Cells[row, 5].Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
    }

    /// <summary>
    /// Writes the same table layout as the slip detail table, but from the flattened item fields
    /// instead of order navigation properties.
    /// </summary>
    private void AddReconciliableOrdersTable(ExcelWorksheet worksheet, List<CustomerReconciliationSlipDetailItem> orders)
    {
        int startRow = 7;
        
        // Tiêu đề bảng
        worksheet.Cells[startRow, 1].Value = "DANH SÁCH ĐƠN HÀNG";
        worksheet.Cells[startRow, 1, startRow, 5].Merge = true; // Merge A7:E7
        worksheet.Cells[startRow, 1].Style.Font.Bold = true;
        worksheet.Cells[startRow, 1].Style.Font.Size = 14;
        worksheet.Cells[startRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

        int headerRow = startRow + 1;
        
        // Headers của bảng danh sách đơn hàng
        worksheet.Cells[headerRow, 1].Value = "Mã đơn hàng";
        worksheet.Cells[headerRow, 2].Value = "Địa chỉ gửi";
        worksheet.Cells[headerRow, 3].Value = "Địa chỉ nhận";
        worksheet.Cells[headerRow, 4].Value = "Sản phẩm";
        worksheet.Cells[headerRow, 5].Value = "Tài chính";

        var range = worksheet.Cells[headerRow, 1, headerRow, 5];
        range.Style.Font.Bold = true;
        range.Style.Font.Color.SetColor(Color.White);
        range.Style.Fill.PatternType = ExcelFillStyle.Solid;
        range.Style.Fill.BackgroundColor.SetColor(Color.Red); // Nền đỏ
        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        
        range.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        range.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        range.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        range.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

        int dataRow = headerRow + 1;
        // An empty or null list leaves only the title and header, so the formatter adds no
        // data-row heights.
        if (orders != null && orders.Any())
        {
            foreach (var item in orders)
            {
                // Cột A: Mã đơn hàng
                worksheet.Cells[dataRow, 1].Value = item.OrderCode ?? "";
                worksheet.Cells[dataRow, 1].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột B: Tên - SĐT - Địa chỉ Gửi
                if (!string.IsNullOrEmpty(item.SenderName) || !string.IsNullOrEmpty(item.SenderPhone) || !string.IsNullOrEmpty(item.SenderAddress))
                {
                    // Written when any of the three parts is present; missing parts still keep
                    // their line, so a name-only sender shows a name followed by two empty lines.
                    string addressText = $"{item.SenderName}\n{item.SenderPhone}\n{item.SenderAddress}";
                    worksheet.Cells[dataRow, 2].Value = addressText;
                }
                worksheet.Cells[dataRow, 2].Style.WrapText = true;
                worksheet.Cells[dataRow, 2].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột C: Tên - SĐT - Địa chỉ Nhận
                if (!string.IsNullOrEmpty(item.ReceiverName) || !string.IsNullOrEmpty(item.ReceiverPhone) || !string.IsNullOrEmpty(item.DeliveryAddress))
                {
                    // The receiver cell uses the same rule, built from the receiver name, phone
                    // and delivery address.
                    string addressText = $"{item.ReceiverName}\n{item.ReceiverPhone}\n{item.DeliveryAddress}";
                    worksheet.Cells[dataRow, 3].Value = addressText;
                }
                worksheet.Cells[dataRow, 3].Style.WrapText = true;
                worksheet.Cells[dataRow, 3].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột D: Sản phẩm
                worksheet.Cells[dataRow, 4].Value = item.ProductInfo ?? "";
                // ProductInfo is written as given; its own newlines show because wrapping is on.
                worksheet.Cells[dataRow, 4].Style.WrapText = true;
                worksheet.Cells[dataRow, 4].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Cột E: Tài chính
                string finData = $"Thu hộ: {item.AppliedCodAmount:#,##0}\n" +
                                 $"Cước phí: {item.AppliedFeeAmount:#,##0}\n" +
                                 $"Thực nhận: {item.NetAmount:#,##0}";
                
                // Shows three lines only. There is no offset line here, and NetAmount comes from
                // the item rather than being computed as collection minus fee.
                worksheet.Cells[dataRow, 5].Value = finData;
                worksheet.Cells[dataRow, 5].Style.WrapText = true;
                worksheet.Cells[dataRow, 5].Style.VerticalAlignment = ExcelVerticalAlignment.Center;

                // Border cho dòng dữ liệu
                for (int col = 1; col <= 5; col++)
                {
                    worksheet.Cells[dataRow, col].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    worksheet.Cells[dataRow, col].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                    worksheet.Cells[dataRow, col].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                    worksheet.Cells[dataRow, col].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }
                
                dataRow++;
            }
        }
    }

    /// <summary>
    /// Same formatting as the single-slip form, relying on the same fixed rows: header in 1,
    /// summary in 2–6, table title in 7, table header in 8, data from 9.
    /// </summary>
    private void FormatReconciliableOrdersWorksheet(ExcelWorksheet worksheet)
    {
        // Chiều cao dòng tiêu đề file (Logo)
        worksheet.Row(1).Height = 95; // Chiều cao xíu để chứa hình logo và chữ
        
        // Viền cho thông tin phiếu A1:E6 (Dòng 1 đến 6)
        var rangeHeader = worksheet.Cells[1, 1, 1, 5];
        rangeHeader.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        rangeHeader.Style.Border.Right.Style = ExcelBorderStyle.Thin;
        rangeHeader.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        rangeHeader.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        
        var rangeInfo = worksheet.Cells[2, 1, 6, 5];
        rangeInfo.Style.Border.Top.Style = ExcelBorderStyle.Thin;
        rangeInfo.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        rangeInfo.Style.Border.Left.Style = ExcelBorderStyle.Thin;
        rangeInfo.Style.Border.Right.Style = ExcelBorderStyle.Thin;

        // Tô đậm header bảng danh sách đơn hàng (Dòng 8)
        var rangeTableHeader = worksheet.Cells[8, 1, 8, 5];
        rangeTableHeader.Style.Font.Bold = true;
        rangeTableHeader.Style.Fill.PatternType = ExcelFillStyle.Solid;
        rangeTableHeader.Style.Fill.BackgroundColor.SetColor(Color.Red);
        rangeTableHeader.Style.Font.Color.SetColor(Color.White);
        rangeTableHeader.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

        // WrapText over the whole used range is what makes the newline-separated cell text display
        // on several lines.
        var range = worksheet.Cells[worksheet.Dimension.Address];
        range.Style.WrapText = true;
        
        // Thiết lập độ rộng cột
        worksheet.Column(1).Width = 15; // A
        worksheet.Column(2).Width = 35; // B
        worksheet.Column(3).Width = 35; // C
        worksheet.Column(4).Width = 30; // D
        worksheet.Column(5).Width = 25; // E
        
        worksheet.Row(7).Height = 40; // Cao hơn cho dòng title bảng (7)
        worksheet.Row(8).Height = 30; // Cao hơn xíu cho header (8)

        // Viền cho phần bảng Danh sách (Dòng 7 là tiêu đề bảng, 8 là header bảng, dòng 9 trở đi là dữ liệu)
        var lastRow = (int?)worksheet.Dimension?.End.Row ?? 8;
        // With no table data, lastRow stays at 8 or below, so neither the data-row heights nor the
        // grid border are applied.
        if (lastRow > 8)
        {
            for (int i = 9; i <= lastRow; i++) // đặt chiều cao tối thiểu cho dòng dữ liệu
            {
                worksheet.Row(i).Height = 60; 
            }

            var rangeBorder = worksheet.Cells[8, 1, lastRow, 5];
            rangeBorder.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            rangeBorder.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            rangeBorder.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            rangeBorder.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        }
    }
}

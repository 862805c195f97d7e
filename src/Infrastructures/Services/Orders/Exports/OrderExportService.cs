/*
 * Exports orders from the database into an Excel workbook on disk and reports how the export went.
 * Each public export call checks its model, works out a file name and folder, loads orders with
 * their related data, and hands them to the Finance or Basic template. The template validates and
 * converts the orders, and then writes headers, rows and formatting through EPPlus. A single
 * result object is created first and passed through every step, so the template step, the timings
 * and the catch block all fill in the same instance. The export step only writes a status when
 * something fails, so callers must set it to Success before calling it.
 */
using System.Diagnostics;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.Templates;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports;

/// <summary>
/// Service xuất Excel cho đơn hàng
/// </summary>
public class OrderExportService : IOrderExportService
{
    /// <summary>
    /// Query() is treated as an IQueryable: filters are chained onto it and nothing runs against
    /// the database until ToListAsync.
    /// </summary>
    private readonly IRepository<Order> _orderRepository;
    /// <summary>
    /// Finance and Basic are the only templates that can write a file; their names and descriptions
    /// also feed GetAvailableTemplates.
    /// </summary>
    private readonly FinanceOrderExportTemplate _financeTemplate;
    private readonly BasicOrderExportTemplate _basicTemplate;

    /// <summary>
    /// The dependencies are stored as given, with no null checks.
    /// </summary>
    public OrderExportService(
        IRepository<Order> orderRepository,
        FinanceOrderExportTemplate financeTemplate,
        BasicOrderExportTemplate basicTemplate)
    {
        _orderRepository = orderRepository;
        _financeTemplate = financeTemplate;
        _basicTemplate = basicTemplate;
    }

    /// <summary>
    /// Xuất đơn hàng theo template cụ thể
    /// </summary>
    public async Task<OrderExportResult> ExportOrdersAsync(OrderExportModel model)
    {
        // The result is created before the try block so that early returns and the catch block can
        // still report the template type and start time.
        var result = new OrderExportResult
        {
            TemplateType = model.TemplateType,
            ProcessStartTime = DateTimeOffset.Now
        };

        try
        {
            // Validate model
            var validationErrors = model.Validate();
            // A failed check returns before any folder, query or file work, and
            // MarkProcessCompleted is not called on this path. Messages are joined with "; ", so
            // the errors "A" and "B" become "A; B".
            if (validationErrors.Any())
            {
                result.Result = Result.Error;
                result.Message = string.Join("; ", validationErrors);
                return result;
            }

            // Tạo tên file và đường dẫn
            var fileName = await GenerateFileNameAsync(model);
            // GetFolderPath creates the directory here, before the query runs, so the folder
            // exists even if a later step throws.
            var folderPath = GetFolderPath(model.FolderPath);
            // The name never carries an extension; ".xlsx" is appended here for the path and again
            // for FileName below.
            var filePath = Path.Combine(folderPath, $"{fileName}.xlsx");

            // Bắt đầu query database  
            var queryStopwatch = Stopwatch.StartNew();
            // The stopwatch covers only this query, because it is read on the next statement.
            var orders = await QueryOrdersAsync(model);
            
            // Tracking thời gian query database
            result.ProcessInfo.DatabaseQueryTimeMs = queryStopwatch.ElapsedMilliseconds;

            // Xuất file theo template
            result.Result = Result.Success;
            // The status is preset to Success because ExportWithTemplateAsync only overwrites it
            // on failure; it returns the same instance it was given.
            result = await ExportWithTemplateAsync(model.TemplateType, orders, filePath, result);
            // On a template failure, FilePath, FileName, TotalOrders and FileSize keep their
            // defaults.
            if (result.Result != Result.Success)
            {
                result.MarkProcessCompleted();
                return result;
            }
            
            // Cập nhật thông tin file
            result.FilePath = filePath;
            result.FileName = $"{fileName}.xlsx";
            // This counts the orders loaded from the database, not the rows the template wrote.
            result.TotalOrders = orders.Count;

            // Lấy thông tin file size
            if (File.Exists(filePath))
            {
                // FileSize is only set when the file is found on disk; otherwise it keeps its
                // default.
                var fileInfo = new FileInfo(filePath);
                result.FileSize = fileInfo.Length;
            }

            result.MarkProcessCompleted();
            result.Result = Result.Success;
            result.Message = "Xuất file Excel thành công";
        }
        catch (Exception ex)
        {
            // Any throw from the query, the template or file I/O lands here. A partly written file
            // is not deleted.
            result.Result = Result.Exception;
            result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            result.MarkProcessCompleted();
        }

        return result;
    }

    /// <summary>
    /// Xuất đơn hàng với filter chi tiết
    /// </summary>
    public async Task<OrderExportResult> ExportOrdersWithFilterAsync(OrderExportWithFilterModel model)
    {
        // Follows the same steps as ExportOrdersAsync and differs only in calling
        // QueryOrdersWithFilterAsync. Because this model is also passed to GenerateFileNameAsync,
        // it must be an OrderExportModel.
        var result = new OrderExportResult
        {
            TemplateType = model.TemplateType,
            ProcessStartTime = DateTimeOffset.Now
        };

        try
        {
            // Validate model
            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                result.Result = Result.Error;
                result.Message = string.Join("; ", validationErrors);
                return result;
            }

            // Tạo tên file và đường dẫn
            var fileName = await GenerateFileNameAsync(model);
            var folderPath = GetFolderPath(model.FolderPath);
            var filePath = Path.Combine(folderPath, $"{fileName}.xlsx");

            // Bắt đầu query database  
            var queryStopwatch = Stopwatch.StartNew();
            // The query time recorded here includes every optional filter that
            // QueryOrdersWithFilterAsync applies.
            var orders = await QueryOrdersWithFilterAsync(model);
            
            // Tracking thời gian query database
            result.ProcessInfo.DatabaseQueryTimeMs = queryStopwatch.ElapsedMilliseconds;

            // Xuất file theo template
            result.Result = Result.Success;
            result = await ExportWithTemplateAsync(model.TemplateType, orders, filePath, result);
            if (result.Result != Result.Success)
            {
                result.MarkProcessCompleted();
                return result;
            }
            
            // Cập nhật thông tin file
            result.FilePath = filePath;
            result.FileName = $"{fileName}.xlsx";
            result.TotalOrders = orders.Count;

            // Lấy thông tin file size
            if (File.Exists(filePath))
            {
                var fileInfo = new FileInfo(filePath);
                result.FileSize = fileInfo.Length;
            }

            result.MarkProcessCompleted();
            result.Result = Result.Success;
            result.Message = "Xuất file Excel thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.Exception;
            result.Message = $"Lỗi khi xuất file Excel: {ex.Message}";
            result.MarkProcessCompleted();
        }

        return result;
    }

    /// <summary>
    /// Lấy danh sách các template hỗ trợ xuất Excel
    /// </summary>
    public List<OrderExportTemplateInfo> GetAvailableTemplates()
    {
        // A new list is built on each call. Only Finance and Basic are marked supported, which
        // matches IsTemplateSupported and the switch in ExportWithTemplateAsync. EstimatedColumns
        // and RequiredIncludes are left at their defaults.
        return new List<OrderExportTemplateInfo>
        {
            new()
            {
                TemplateType = OrderExportTemplateType.Finance,
                Name = _financeTemplate.TemplateName,
                Description = _financeTemplate.Description,
                IsSupported = true
            },
            new()
            {
                TemplateType = OrderExportTemplateType.Basic,
                Name = _basicTemplate.TemplateName,
                Description = _basicTemplate.Description,
                IsSupported = true
            },
            new()
            {
                TemplateType = OrderExportTemplateType.Operations,
                Name = "Operations",
                Description = "Template xuất Excel cho mục đích vận hành",
                IsSupported = false // Chưa implement
            },
            new()
            {
                TemplateType = OrderExportTemplateType.Logistics,
                Name = "Logistics",
                Description = "Template xuất Excel cho mục đích logistics",
                IsSupported = false // Chưa implement
            },
            new()
            {
                TemplateType = OrderExportTemplateType.Reporting,
                Name = "Reporting",
                Description = "Template xuất Excel cho mục đích báo cáo",
                IsSupported = false // Chưa implement
            },
            new()
            {
                TemplateType = OrderExportTemplateType.Customer,
                Name = "Customer",
                Description = "Template xuất Excel cho khách hàng",
                IsSupported = false // Chưa implement
            },
            new()
            {
                TemplateType = OrderExportTemplateType.Full,
                Name = "Full",
                Description = "Template xuất Excel đầy đủ thông tin",
                IsSupported = false // Chưa implement
            }
        };
    }

    /// <summary>
    /// Kiểm tra template có được hỗ trợ không
    /// </summary>
    public bool IsTemplateSupported(OrderExportTemplateType templateType)
    {
        // This must stay in step with the switch in ExportWithTemplateAsync and the flags in
        // GetAvailableTemplates, or a type reported as supported would fail with an Error result.
        return templateType switch
        {
            OrderExportTemplateType.Finance => true,
            OrderExportTemplateType.Basic => true, // Đã implement BasicOrderExportItem
            _ => false
        };
    }

    #region Private Methods

    /// <summary>
    /// Query orders từ database
    /// </summary>
    private async Task<List<Order>> QueryOrdersAsync(OrderExportModel model)
    {
        // Six navigations are eager-loaded so the templates can read customer, finance,
        // operations, time-track, address and package data from the materialised list.
        var query = _orderRepository.Query()
            .Include(o => o.Customer)
            .Include(o => o.OrderFin) 
            .Include(o => o.OrderOps)
            .Include(o => o.OrderTimeTrack)
            .Include(o => o.Addresses)
            .Include(o => o.Packages)
            .AsQueryable();

        // Filter theo danh sách IDs hoặc codes cụ thể
        if (model.OrderIds != null && model.OrderIds.Any())
        {
            // IDs take precedence: when both IDs and codes are given, the codes are ignored. EF
            // Core translates Contains on a list into an IN condition.
            query = query.Where(o => model.OrderIds.Contains(o.Id));
        }
        else if (model.OrderCodes != null && model.OrderCodes.Any())
        {
            query = query.Where(o => model.OrderCodes.Contains(o.Code));
        }

        // When neither list has items, no filter applies and every order is loaded.
        return await query.ToListAsync();
    }

    /// <summary>
    /// Query orders với filter chi tiết
    /// </summary>
    private async Task<List<Order>> QueryOrdersWithFilterAsync(OrderExportWithFilterModel model)
    {
        var query = _orderRepository.Query()
            .Include(o => o.Customer)
            .Include(o => o.OrderFin)
            .Include(o => o.OrderOps) 
            .Include(o => o.OrderTimeTrack)
            .Include(o => o.Addresses)
            .Include(o => o.Packages)
            .AsQueryable();

        // Filter theo ID hoặc code ưu tiên
        if (model.OrderIds != null && model.OrderIds.Any())
        {
            // The ID and code lists take precedence here too, and whenever either is given, all
            // the field filters in the else branch are skipped.
            query = query.Where(o => model.OrderIds.Contains(o.Id));
        }
        else if (model.OrderCodes != null && model.OrderCodes.Any())
        {
            query = query.Where(o => model.OrderCodes.Contains(o.Code));
        }
        else
        {
            // Filter theo các trường khác

            if (model.CustomerIds != null && model.CustomerIds.Any())
            {
                // Each Where is chained onto the query, so all the supplied filters must match
                // together.
                query = query.Where(o => model.CustomerIds.Contains(o.CustomerId));
            }

            if (model.SaleIds != null && model.SaleIds.Any())
            {
                query = query.Where(o => model.SaleIds.Contains(o.SaleId));
            }

            if (model.CreatedFromDate.HasValue)
            {
                // Both date bounds are inclusive and are compared as given, with no widening to
                // the end of a day. A from date later than the to date yields an empty list.
                query = query.Where(o => o.CreatedTime >= model.CreatedFromDate.Value);
            }

            if (model.CreatedToDate.HasValue)
            {
                query = query.Where(o => o.CreatedTime <= model.CreatedToDate.Value);
            }

            if (model.PickupFromDate.HasValue)
            {
                // The null check means that setting any pickup or delivery bound excludes orders
                // that have no time-track record.
                query = query.Where(o => o.OrderTimeTrack != null && o.OrderTimeTrack.PickupTime >= model.PickupFromDate.Value);
            }

            if (model.PickupToDate.HasValue)
            {
                query = query.Where(o => o.OrderTimeTrack != null && o.OrderTimeTrack.PickupTime <= model.PickupToDate.Value);
            }

            if (model.DeliveryFromDate.HasValue)
            {
                query = query.Where(o => o.OrderTimeTrack != null && o.OrderTimeTrack.DeliveryDate >= model.DeliveryFromDate.Value);
            }

            if (model.DeliveryToDate.HasValue)
            {
                query = query.Where(o => o.OrderTimeTrack != null && o.OrderTimeTrack.DeliveryDate <= model.DeliveryToDate.Value);
            }

            // Search theo từ khóa
            if (!string.IsNullOrWhiteSpace(model.SearchKeyword))
            {
                // The keyword is lowercased once and matched as a substring of the lowercased code
                // and customer name. Phone numbers are matched without changing case.
                var keyword = model.SearchKeyword.ToLower();
                query = query.Where(o => 
                    o.Code.ToLower().Contains(keyword) ||
                    (o.Customer != null && o.Customer.FullName.ToLower().Contains(keyword)) ||
                    (o.Customer != null && o.Customer.PhoneNumber.Contains(keyword)));
            }
        }

        // The filter variant returns the materialised list in the same form as QueryOrdersAsync,
        // so both feed ExportWithTemplateAsync the same way.
        return await query.ToListAsync();
    }

    /// <summary>
    /// Xuất file theo template
    /// </summary>
    private async Task<OrderExportResult> ExportWithTemplateAsync(OrderExportTemplateType templateType, 
        List<Order> orders, string filePath, OrderExportResult result)
    {
        // Bắt đầu đo thời gian chuyển đổi dữ liệu
        var conversionStopwatch = Stopwatch.StartNew();
        
        // The stopwatch starts before validation, so DataConversionTimeMs covers both validation
        // and conversion.
        switch (templateType)
        {
            case OrderExportTemplateType.Finance:
                result.TemplateName = _financeTemplate.TemplateName;
                
                // Validate data before export
                var financeValidationResult = await _financeTemplate.ValidateDataAsync(orders);
                // A validation failure copies the template's status and message and returns before
                // any file is written, leaving both timing fields unset.
                if (financeValidationResult.Result != Result.Success)
                {
                    result.Result = financeValidationResult.Result;
                    result.Message = financeValidationResult.Message;
                    return result;
                }

                // Convert to export items
                var financeExportItems = await _financeTemplate.ConvertOrdersToExportItemsAsync(orders);
                
                // Kết thúc đo thời gian chuyển đổi dữ liệu
                result.ProcessInfo.DataConversionTimeMs = conversionStopwatch.ElapsedMilliseconds;
                
                // Bắt đầu đo thời gian tạo Excel
                conversionStopwatch.Restart();
                // Restart resets the count to zero first, so ExcelGenerationTimeMs measures only
                // the workbook writing.
                await CreateExcelFileAsync(_financeTemplate, financeExportItems, filePath);
                
                // Kết thúc đo thời gian tạo Excel
                result.ProcessInfo.ExcelGenerationTimeMs = conversionStopwatch.ElapsedMilliseconds;
                break;

            case OrderExportTemplateType.Basic:
                result.TemplateName = _basicTemplate.TemplateName;
                
                // Validate data before export
                var basicValidationResult = await _basicTemplate.ValidateDataAsync(orders);
                if (basicValidationResult.Result != Result.Success)
                {
                    result.Result = basicValidationResult.Result;
                    result.Message = basicValidationResult.Message;
                    return result;
                }

                // Convert to export items
                var basicExportItems = await _basicTemplate.ConvertOrdersToExportItemsAsync(orders);
                
                // Kết thúc đo thời gian chuyển đổi dữ liệu
                result.ProcessInfo.DataConversionTimeMs = conversionStopwatch.ElapsedMilliseconds;
                
                // Bắt đầu đo thời gian tạo Excel
                conversionStopwatch.Restart();
                await CreateExcelFileAsync(_basicTemplate, basicExportItems, filePath);
                
                // Kết thúc đo thời gian tạo Excel
                result.ProcessInfo.ExcelGenerationTimeMs = conversionStopwatch.ElapsedMilliseconds;
                break;

            // Any other type ends as an Error result whatever model.Validate allowed, and no file
            // is created.
            default:
                result.Result = Result.Error;
                result.Message = $"Template {templateType} chưa được hỗ trợ";
                return result;
        }

        return result;
    }

    /// <summary>
    /// Tạo file Excel với template
    /// </summary>
    private async Task CreateExcelFileAsync<TExportItem>(IOrderExportTemplate<TExportItem> template, 
        List<TExportItem> exportItems, string filePath) where TExportItem : class
    {
        // An existing file is deleted first; otherwise ExcelPackage would open the old workbook,
        // and adding a worksheet under an existing name would throw.
        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }
        
        // The template steps run in a fixed order: headers, then data, then formatting with the
        // item count. SaveAsync then writes to filePath, and the using statement disposes the
        // package.
        using var package = new ExcelPackage(fileInfo);
        
        // Tạo worksheet
        var worksheet = package.Workbook.Worksheets.Add(template.DefaultWorksheetName);
        
        // Setup headers
        template.SetupHeaders(worksheet);
        
        // Fill data
        await template.FillDataAsync(worksheet, exportItems);
        
        // Format worksheet
        template.FormatWorksheet(worksheet, exportItems.Count);
        
        // Save file
        await package.SaveAsync();
    }

    /// <summary>
    /// Tạo tên file - hỗ trợ cả Finance và Basic templates
    /// </summary>
    private async Task<string> GenerateFileNameAsync(OrderExportModel model)
    {
        // A name supplied by the caller is returned exactly as given, with no cleaning.
        if (!string.IsNullOrEmpty(model.FileName))
            return model.FileName;

        // Use template's default filename - get template by type
        var template = GetTemplate(model.TemplateType);
        // If no template is found, the fallback name uses local time to the second, so two exports
        // in the same second share a name and the later one replaces the earlier file.
        return template?.GetDefaultFileName() ?? $"DanhSachDonHang_{DateTime.Now:yyyyMMdd_HHmmss}";
    }

    /// <summary>
    /// Lấy đường dẫn thư mục để lưu file
    /// </summary>
    private string GetFolderPath(string? folderPath)
    {
        // With no folder given, files go under wwwroot/exports in the process working directory. A
        // relative folder path is also resolved against that working directory.
        var path = string.IsNullOrEmpty(folderPath) 
            ? Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports")
            : folderPath;

        // Tạo thư mục nếu chưa tồn tại
        if (!Directory.Exists(path))
        {
            // CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(path);
        }

        return path;
    }

    /// <summary>
    /// Lấy template object theo template type để sử dụng interface methods
    /// </summary>
    private IOrderExportTemplate<object>? GetTemplate(OrderExportTemplateType templateType)
    {
        // The as cast yields null instead of throwing when a template is not an
        // IOrderExportTemplate<object>. GenerateFileNameAsync then falls back to its built-in
        // name.
        return templateType switch
        {
            OrderExportTemplateType.Finance => (object)_financeTemplate as IOrderExportTemplate<object>,
            OrderExportTemplateType.Basic => (object)_basicTemplate as IOrderExportTemplate<object>,
            _ => null
        };
    }

    #endregion
} 

using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using OfficeOpenXml;
using System.Drawing;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports;

/// <summary>
/// Base class cho các Order Export Templates
/// Cung cấp logic chung cho Excel export
/// </summary>
/// <typeparam name="TExportItem">Type của export item</typeparam>
public abstract class BaseOrderExportTemplate<TExportItem> : IOrderExportTemplate<TExportItem>
    where TExportItem : class
{
    /// <summary>
    /// Tên template (hiển thị cho user)
    /// </summary>
    public abstract string TemplateName { get; }
    
    /// <summary>
    /// Mô tả template
    /// </summary>
    public abstract string Description { get; }
    
    /// <summary>
    /// Tên worksheet mặc định
    /// </summary>
    public abstract string DefaultWorksheetName { get; }
    
    /// <summary>
    /// Convert orders to export items
    /// </summary>
    public abstract Task<List<TExportItem>> ConvertOrdersToExportItemsAsync(List<Order> orders);
    
    /// <summary>
    /// Setup headers cho Excel worksheet
    /// </summary>
    public abstract void SetupHeaders(ExcelWorksheet worksheet);
    
    /// <summary>
    /// Fill dữ liệu vào Excel worksheet
    /// </summary>
    public abstract Task FillDataAsync(ExcelWorksheet worksheet, List<TExportItem> exportItems);
    
    /// <summary>
    /// Format và styling cho Excel
    /// </summary>
    public abstract void FormatWorksheet(ExcelWorksheet worksheet, int dataRowCount);
    
    /// <summary>
    /// Validate orders trước khi export
    /// </summary>
    public virtual Task<BaseResult> ValidateDataAsync(List<Order> orders)
    {
        var result = new BaseResult();
        
        // Both a null list and an empty list count as nothing to export and give NG with a
        // message.
        if (orders == null || !orders.Any())
        {
            result.Result = Lada.Framework.DTO.Result.NG;
            result.Message = "Không có đơn hàng nào để xuất";
            return Task.FromResult(result);
        }
        
        // Basic validation - có thể được override bởi các template cụ thể
        result.Result = Lada.Framework.DTO.Result.OK;
        return Task.FromResult(result);
    }
    
    /// <summary>
    /// Generate file name mặc định
    /// </summary>
    public virtual string GetDefaultFileName(string? prefix = null)
    {
        // A null or empty prefix falls back to TemplateName.
        var currentPrefix = string.IsNullOrEmpty(prefix) ? TemplateName : prefix;
        // Uses local server time to the second, e.g. prefix "Orders" at 14:05:09 on a given day
        // gives "Orders_yyyyMMdd_140509" with that day's date. Two exports in the same second get
        // the same name. No extension is added.
        return $"{currentPrefix}_{DateTime.Now:yyyyMMdd_HHmmss}";
    }
    
    /// <summary>
    /// Helper method để setup header styling
    /// </summary>
    protected virtual void SetupHeaderStyle(ExcelRange headerRange)
    {
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Font.Name = "Times New Roman";
        headerRange.Style.Font.Size = 11;
        headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
        headerRange.Style.Fill.BackgroundColor.SetColor(Color.LightBlue);
        headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
        headerRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        // BorderAround draws only the outer edge of the range, not lines between cells.
        headerRange.Style.Border.BorderAround(ExcelBorderStyle.Thin);
    }
    
    /// <summary>
    /// Helper method để setup data range styling
    /// </summary>
    protected virtual void SetupDataStyle(ExcelRange dataRange)
    {
        dataRange.Style.Font.Name = "Times New Roman";
        dataRange.Style.Font.Size = 10;
        dataRange.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
        dataRange.Style.Border.BorderAround(ExcelBorderStyle.Thin);
    }
    
    /// <summary>
    /// Helper method để format number as currency
    /// </summary>
    protected virtual void FormatCurrencyColumn(ExcelWorksheet worksheet, int columnIndex, int startRow, int endRow)
    {
        // Covers one column from startRow to endRow inclusive; the caller must pass valid 1-based
        // rows and columns.
        using (var range = worksheet.Cells[startRow, columnIndex, endRow, columnIndex])
        {
            // Thousands separator with no decimals, e.g. 1234567 shows as 1,234,567.
            range.Style.Numberformat.Format = "#,##0";
            range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        }
    }
    
    /// <summary>
    /// Helper method để format number as decimal
    /// </summary>
    protected virtual void FormatDecimalColumn(ExcelWorksheet worksheet, int columnIndex, int startRow, int endRow, int decimalPlaces = 2)
    {
        using (var range = worksheet.Cells[startRow, columnIndex, endRow, columnIndex])
        {
            // The pattern gets one zero per decimal place, e.g. 3 gives "#,##0.000" and 1234.5
            // shows as 1,234.500. Zero falls back to the currency pattern. A negative value makes
            // new string throw.
            var format = decimalPlaces == 0 ? "#,##0" : $"#,##0.{new string('0', decimalPlaces)}";
            range.Style.Numberformat.Format = format;
            range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Right;
        }
    }
}

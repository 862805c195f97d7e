/*
 * Exports one customer's orders with outstanding receivables to Excel. It runs the
 * sp_ExportCustomerArOrders stored procedure through Dapper, builds a single-sheet workbook, and
 * saves it through the Excel file service. ExportOrdersByCustomerAsync records start and end
 * times, returns a warning without creating a file when there are no orders, and turns exceptions
 * into an error result. CreateExcelPackage writes a title block, a header on row 4, one row per
 * order from row 5, and a summary row of sums.
 */
using Dapper;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    /// <summary>
    /// Service xuất danh sách đơn hàng cho công nợ phải thu - đơn AR
    /// Gọi procedure sp_ExportCustomerArOrders để lấy dữ liệu theo khách hàng
    /// </summary>
    public class CustomerArExcelService : ICustomerArExcelService
    {
        /// <summary>
        /// Dapper's QueryAsync is called on this connection directly.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        /// <summary>
        /// Saves the package and returns its path, URL and size.
        /// </summary>
        private readonly IExcelFileService _excelFileService;

        public CustomerArExcelService(IDbConnection dbConnection, IExcelFileService excelFileService)
        {
            _dbConnection = dbConnection;
            _excelFileService = excelFileService;
        }

        /// <summary>
        /// Lấy danh sách đơn hàng nợ cước theo khách và xuất file Excel
        /// </summary>
        public async Task<CustomerArExcelResult> ExportOrdersByCustomerAsync(int customerId)
        {
            // The start time is stamped before the query, so the recorded duration includes both
            // the database call and the file save.
            CustomerArExcelResult result = new CustomerArExcelResult
            {
                ProcessStartTime = DateTimeOffset.Now
            };

            try
            {
                // The customer id is passed as the customer_id parameter. Dapper maps result
                // columns to CustomerArOrderRow properties by name.
                IEnumerable<CustomerArOrderRow> orders = await _dbConnection.QueryAsync<CustomerArOrderRow>(
                    "sp_ExportCustomerArOrders",
                    new { customer_id = customerId },
                    commandType: CommandType.StoredProcedure
                );

                // The results are materialised once, so the empty check, First, Count and the sums
                // all work on the same list.
                List<CustomerArOrderRow> orderList = orders.ToList();

                // An empty result is a warning rather than an error, and no file is written. The
                // end time is set here because this path returns early.
                if (!orderList.Any())
                {
                    result.Result = Result.wn;
                    result.Message = "Không tìm thấy đơn hàng nợ cước cho khách hàng này";
                    result.ProcessEndTime = DateTimeOffset.Now;
                    return result;
                }

                // The title uses the first row's CustomerName, on the assumption that every row
                // belongs to the requested customer.
                string customerName = orderList.First().CustomerName;

                // Tạo Excel package
                ExcelPackage excelPackage = CreateExcelPackage(orderList, customerName);

                // The base file name contains only the customer id, under the "customer-ar" area.
                ExcelFileResult saveResult = await _excelFileService.SaveExcelFileAsync(
                    excelPackage, $"CongNo_{customerId}", "customer-ar");

                if (saveResult.Result == Result.sc)
                {
                    result.FilePath = saveResult.FilePath;
                    result.FileName = saveResult.SavedFileName;
                    result.DownloadUrl = saveResult.FileUrl;
                    result.FileSize = saveResult.FileSize;
                    // TotalRecords is the number of order rows and does not include the header or
                    // the summary row.
                    result.TotalRecords = orderList.Count;
                    result.Result = Result.sc;
                    result.Message = $"Xuất {orderList.Count} đơn hàng nợ cước thành công";
                }
                else
                {
                    result.Result = saveResult.Result;
                    result.Message = saveResult.Message;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query, the build or the save ends up here with its
                // message attached.
                result.Result = Result.er;
                result.Message = "Lỗi khi xuất file Excel: " + ex.Message;
            }

            // Reached after a success, a failed save or an exception, so ProcessEndTime is set in
            // every case.
            result.ProcessEndTime = DateTimeOffset.Now;
            return result;
        }

        /// <summary>
        /// Tạo Excel package với header info và table data
        /// </summary>
        private ExcelPackage CreateExcelPackage(List<CustomerArOrderRow> orders, string customerName)
        {
            ExcelPackage excelPackage = new ExcelPackage();
            ExcelWorksheet ws = excelPackage.Workbook.Worksheets.Add("Công nợ phải thu");

            // Header
            ws.Cells[1, 1].Value = "CÔNG NỢ PHẢI THU - " + customerName;
            // The title is merged across columns 1 to 10.
            ws.Cells[1, 1, 1, 10].Merge = true;
            ws.Cells[1, 1].Style.Font.Bold = true;
            ws.Cells[1, 1].Style.Font.Size = 14;
            ws.Cells[1, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // The export timestamp uses the server's local clock.
            ws.Cells[2, 1].Value = $"Ngày xuất: {DateTimeOffset.Now:dd/MM/yyyy HH:mm}";
            ws.Cells[2, 1, 2, 10].Merge = true;
            ws.Cells[2, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            ws.Cells[2, 1].Style.Font.Italic = true;

            // Column headers
            string[] headers = {
                "STT", "Mã đơn", "Mã đối tác", "Cước nợ", "Tổng phí", "COD",
                "Ngày tạo", "Ngày giao", "Người gửi", "Người nhận", "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                // Headers go on row 4, so row 3 stays empty between the title block and the table.
                ws.Cells[4, i + 1].Value = headers[i];
            }

            // Data rows
            int row = 5;
            foreach (CustomerArOrderRow order in orders)
            {
                // The sequence number comes from the sheet row: row 5 becomes 1, row 6 becomes 2,
                // and so on.
                ws.Cells[row, 1].Value = row - 4;
                ws.Cells[row, 2].Value = order.OrderCode;
                ws.Cells[row, 3].Value = order.PartnerCode;
                // Amounts are written as doubles with a thousands-separated integer format.
                ws.Cells[row, 4].Value = (double)order.DebtAmount;
                ws.Cells[row, 4].Style.Numberformat.Format = "#,##0";
                ws.Cells[row, 5].Value = (double)order.TotalFee;
                ws.Cells[row, 5].Style.Numberformat.Format = "#,##0";
                ws.Cells[row, 6].Value = (double)order.CodAmount;
                ws.Cells[row, 6].Style.Numberformat.Format = "#,##0";
                // A null date yields null through ?. and leaves the cell empty.
                ws.Cells[row, 7].Value = order.OrderDate?.ToString("dd/MM/yyyy");
                ws.Cells[row, 8].Value = order.DeliveryDate?.ToString("dd/MM/yyyy");
                // The name and phone are joined with " - ", so empty parts still leave the
                // separator.
                ws.Cells[row, 9].Value = order.SenderName + " - " + order.SenderPhone;
                ws.Cells[row, 10].Value = order.ReceiverName + " - " + order.ReceiverPhone;
                ws.Cells[row, 11].Value = order.Note;
                row++;
            }

            // Summary row
            ws.Cells[row, 1].Value = "TỔNG";
            // The summary row goes directly under the last order and merges columns 1 to 3 for its
            // label.
            ws.Cells[row, 1, row, 3].Merge = true;
            ws.Cells[row, 1].Style.Font.Bold = true;
            // The sums run over the same list as the rows above, so they match the printed values.
            ws.Cells[row, 4].Value = (double)orders.Sum(o => o.DebtAmount);
            ws.Cells[row, 4].Style.Numberformat.Format = "#,##0";
            ws.Cells[row, 4].Style.Font.Bold = true;
            ws.Cells[row, 4].Style.Font.Color.SetColor(System.Drawing.Color.Red);
            ws.Cells[row, 5].Value = (double)orders.Sum(o => o.TotalFee);
            ws.Cells[row, 5].Style.Numberformat.Format = "#,##0";
            ws.Cells[row, 5].Style.Font.Bold = true;
            ws.Cells[row, 6].Value = (double)orders.Sum(o => o.CodAmount);
            ws.Cells[row, 6].Style.Numberformat.Format = "#,##0";
            ws.Cells[row, 6].Style.Font.Bold = true;

            // Style header
            int totalColumns = headers.Length;
            // The header style covers exactly the 11 header columns.
            ExcelRange headerRange = ws.Cells[4, 1, 4, totalColumns];
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(0x44, 0x72, 0xC4));
            headerRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
            headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Borders
            ExcelRange dataRange = ws.Cells[4, 1, row, totalColumns];
            // The borders run from the header row through the summary row.
            dataRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;

            // Auto-fit columns
            ws.Cells.AutoFitColumns();

            // Columns are auto-fitted before returning, and the caller owns the package.
            return excelPackage;
        }

        #region Inner row class

        /// <summary>
        /// Holds one row of the stored procedure result. String properties start as empty, so a
        /// column the procedure does not return leaves the property empty rather than null.
        /// </summary>
        private class CustomerArOrderRow
        {
            public string OrderCode { get; set; } = string.Empty;
            public string PartnerCode { get; set; } = string.Empty;
            public string CustomerName { get; set; } = string.Empty;
            public string CustomerCode { get; set; } = string.Empty;
            public string SenderName { get; set; } = string.Empty;
            public string SenderPhone { get; set; } = string.Empty;
            public string ReceiverName { get; set; } = string.Empty;
            public string ReceiverPhone { get; set; } = string.Empty;
            /// <summary>
            /// These three amounts are written per order and summed into the summary row.
            /// </summary>
            public decimal DebtAmount { get; set; }
            public decimal TotalFee { get; set; }
            public decimal CodAmount { get; set; }
            public string Note { get; set; } = string.Empty;
            public int OrderStatus { get; set; }
            public DateTimeOffset? OrderDate { get; set; }
            public DateTimeOffset? DeliveryDate { get; set; }
        }

        #endregion
    }
}

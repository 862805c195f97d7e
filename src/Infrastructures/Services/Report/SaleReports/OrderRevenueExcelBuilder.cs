/*
 * Builds an Excel revenue workbook and returns it as bytes. Each item gets one row: first the
 * dimension columns chosen by the caller, then a count and an amount column for each order status
 * group and for the total. Build writes five text lines, a two-row header, the item rows and a
 * grand total row, then styles, formats and freezes the sheet. The Groups table drives both the
 * header loop and WriteAmounts, which keeps the values under their headings.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports
{
    /// <summary>Dựng file Excel doanh số nhóm theo trạng thái đơn để download.</summary>
    public static class OrderRevenueExcelBuilder
    {
        /// <summary>Nhóm cột số trong mỗi dòng, thứ tự cột: tên, số lượng, doanh số.</summary>
        private static readonly (string Title, Func<OrderRevenueStatusAmounts, int> Count, Func<OrderRevenueStatusAmounts, decimal> Amount)[] Groups =
        {
            (Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(Lada.Framework.Data.Enums.OrderStatusGroup.New), x => x.NewCount, x => x.NewRevenue),
            (Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(Lada.Framework.Data.Enums.OrderStatusGroup.InProgress), x => x.InProgressCount, x => x.InProgressRevenue),
            (Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(Lada.Framework.Data.Enums.OrderStatusGroup.Done), x => x.DoneCount, x => x.DoneRevenue),
            (Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(Lada.Framework.Data.Enums.OrderStatusGroup.Cancelled), x => x.CancelledCount, x => x.CancelledRevenue),
            ("Tổng", x => x.TotalCount, x => x.TotalRevenue),
        };

        // Dòng đầu = tên nhóm bao phủ 2 cột (số lượng, doanh số), dòng 2 nhãn cột.
        // Dữ liệu bắt đầu ở dòng 8 — freeze đóng băng đúng phần tiêu đề.
        public const int HeaderRow = 6;
        /// <summary>
        /// Two header rows, 6 and 7, come before the data. Changing HeaderRow also moves the data
        /// start, the number-format range and the freeze point.
        /// </summary>
        public const int FirstDataRow = HeaderRow + 2;
        private const string NumberFormat = "#,##0";

        /// <summary>
        /// Xuất Excel doanh số nhóm theo chiều bất kỳ. Mỗi nhóm (Mới/Đang
        /// chạy/Hoàn tất/Hủy/Tổng) gồm 2 cột – số lượng và doanh số.</summary>
        public static byte[] Build<T>(
            string sheetName,
            string title,
            string period,
            string filters,
            string exportedBy,
            IReadOnlyList<OrderRevenueExcelColumn<T>> columns,
            IReadOnlyList<T> items,
            OrderRevenueStatusAmounts summary) where T : OrderRevenueStatusAmounts
        {
            // EPPlus needs its license context set before an ExcelPackage is created, and it is
            // set again on every call.
            ExcelPackage.License.SetNonCommercialOrganization("Sample Logistics Co");
            using var package = new ExcelPackage();
            var ws = package.Workbook.Worksheets.Add(sheetName);
            var dimensionCount = columns.Count;
            // Each group takes two columns, so 2 dimension columns and 5 groups give 2 + 5 × 2 =
            // 12 columns.
            var totalColumns = dimensionCount + Groups.Length * 2;

            ws.Cells[1, 1].Value = title;
            ws.Cells[1, 1].Style.Font.Bold = true;
            ws.Cells[1, 1].Style.Font.Size = 14;
            ws.Cells[2, 1].Value = period;
            ws.Cells[3, 1].Value = filters;
            ws.Cells[4, 1].Value = exportedBy;
            ws.Cells[5, 1].Value = "Doanh số = cước gồm VAT (7 khoản), tính theo ngày tạo đơn.";
            ws.Cells[5, 1].Style.Font.Italic = true;

            // Hàng 6–7: cột chiều gộp 2 hàng; nhóm trạng thái chiếm 2 cột con (số lượng + doanh số).
            for (var i = 0; i < dimensionCount; i++)
            {
                ws.Cells[HeaderRow, i + 1].Value = columns[i].Header;
                // Dimension headers are merged down over both header rows, because only the group
                // columns use the second row for sub-labels.
                ws.Cells[HeaderRow, i + 1, HeaderRow + 1, i + 1].Merge = true;
            }

            for (var g = 0; g < Groups.Length; g++)
            {
                // Columns are 1-based, and the groups start right after the dimensions. With 2
                // dimensions, group 0 uses columns 3–4 and group 1 uses columns 5–6. WriteAmounts
                // uses the same formula.
                var offset = dimensionCount + g * 2 + 1;
                ws.Cells[HeaderRow, offset].Value = Groups[g].Title;
                ws.Cells[HeaderRow, offset, HeaderRow, offset + 1].Merge = true;
                ws.Cells[HeaderRow + 1, offset].Value = "Số đơn";
                ws.Cells[HeaderRow + 1, offset + 1].Value = "Doanh số";
            }

            using (var header = ws.Cells[HeaderRow, 1, HeaderRow + 1, totalColumns])
            {
                header.Style.Font.Bold = true;
                header.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                header.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                header.Style.WrapText = true;
            }

            // With 3 items the data fills rows 8–10 and row ends at 11, where the total goes. With
            // no items the total lands on row 8.
            var row = FirstDataRow;
            foreach (var item in items)
            {
                for (var i = 0; i < dimensionCount; i++)
                {
                    ws.Cells[row, i + 1].Value = columns[i].Value(item);
                }
                WriteAmounts(ws, row, dimensionCount, item);
                row++;
            }

            // Dòng tổng cộng.
            ws.Cells[row, 1].Value = "Tổng cộng";
            // A merge over a single cell is skipped, so with one dimension column the label sits
            // in column 1.
            if (dimensionCount > 1)
            {
                ws.Cells[row, 1, row, dimensionCount].Merge = true;
            }
            // The total comes from the summary argument, not from adding up the written rows.
            WriteAmounts(ws, row, dimensionCount, summary);
            ws.Cells[row, 1, row, totalColumns].Style.Font.Bold = true;
            using (var body = ws.Cells[HeaderRow, 1, row, totalColumns])
            {
                body.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                body.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                body.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                body.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
            }
            // Only the count and amount columns get the thousands-separated format. It shows
            // decimal revenue rounded, but the cells keep their full values.
            ws.Cells[FirstDataRow, dimensionCount + 1, row, totalColumns].Style.Numberformat.Format = NumberFormat;
            // Fitting is measured from the header row down, so the long title lines in column 1 do
            // not widen it. Widths are clamped between 8 and 50.
            ws.Cells[HeaderRow, 1, row, totalColumns].AutoFitColumns(8, 50);
            // Freezing here keeps both header rows and every dimension column visible while
            // scrolling.
            ws.View.FreezePanes(FirstDataRow, dimensionCount + 1);

            return package.GetAsByteArray();
        }

        /// <summary>Dòng "Bộ lọc: nhãn – giá trị; ..." hoặc ghi rõ xuất cả phạm vi được xem.</summary>
        public static string FilterLine(IReadOnlyCollection<(string Label, string Value)> applied)
            => applied.Count == 0
                ? "Bộ lọc: không — mọi dòng trong phạm vi được xem của người xuất."
                : "Bộ lọc: " + string.Join("; ", applied.Select(p => $"{p.Label}: {p.Value}")) + ".";

        /// <summary>
        /// Writes the five count/amount pairs for one row. It is called for each item and once for
        /// the summary, which is why it takes the base type.
        /// </summary>
        private static void WriteAmounts(ExcelWorksheet ws, int row, int dimensionCount, OrderRevenueStatusAmounts x)
        {
            for (var g = 0; g < Groups.Length; g++)
            {
                var column = dimensionCount + g * 2 + 1;
                ws.Cells[row, column].Value = Groups[g].Count(x);
                ws.Cells[row, column + 1].Value = Groups[g].Amount(x);
            }
        }
    }
}

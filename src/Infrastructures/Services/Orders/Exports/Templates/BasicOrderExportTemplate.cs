/*
 * Builds the default "Basic" Excel export of orders on top of the shared base template. It first
 * flattens each Order into a BasicOrderExportItem: sale names come from one batched user lookup,
 * sender and receiver details from the order's addresses, and package count, weight and content
 * from its packages. It then writes 24 headers in row 1, puts one row per item from row 2 down,
 * and styles and formats rows 2 to dataRowCount + 1. Column positions are hard-coded in
 * SetupHeaders, FillDataAsync and FormatWorksheet, so adding or moving a column means changing the
 * indices in all three.
 */
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using OfficeOpenXml;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.Templates
{
    /// <summary>
    /// Template xuất Excel cơ bản cho đơn hàng - template mặc định
    /// </summary>
    public class BasicOrderExportTemplate : BaseOrderExportTemplate<BasicOrderExportItem>
    {
        /// <summary>
        /// Used only to turn the orders' SaleId values into display names, in a single call per
        /// conversion.
        /// </summary>
        private readonly IUserService _userService;

        public BasicOrderExportTemplate(IUserService userService)
        {
            _userService = userService;
        }

        public override string TemplateName => "Basic";
        public override string Description => "Template xuất Excel cơ bản cho đơn hàng";
        public override string DefaultWorksheetName => "Danh sách đơn hàng";

        /// <summary>
        /// Returns exactly one item per input order, in the same order. An empty list gives an
        /// empty result and makes no user-service call.
        /// </summary>
        public override async Task<List<BasicOrderExportItem>> ConvertOrdersToExportItemsAsync(List<Order> orders)
        {
            var exportItems = new List<BasicOrderExportItem>();

            // Lấy danh sách ID người phụ trách để lấy tên
            var saleIds = orders.Where(x => x.SaleId > 0).Select(x => x.SaleId).Distinct().ToList();
           

            // A SaleId of 0 or less counts as "no sale" and is never looked up. Distinct means ten
            // orders sharing one sale still fetch that user once. The dictionary stays empty when
            // no ids qualify.
            var saleDict = new Dictionary<int, string>();
            if (saleIds.Any())
            {
                var sales = await _userService.GetByListIdAsync(saleIds);

                // A null FullName falls back to UserName, but an empty FullName is kept as empty.
                // ToDictionary throws if the service returns two users with the same Id.
                saleDict = sales.ToDictionary(s => s.Id, s => s.FullName ?? s.UserName);
            }

            foreach (var order in orders)
            {
                // Fields assigned below overwrite whatever the mapping set. SaleName is only
                // replaced when the sale was found, so unknown or zero SaleIds keep the mapped
                // value.
                var item = order.MapTo<Order, BasicOrderExportItem>();

                // Map tên người phụ trách
                if (saleDict.ContainsKey(order.SaleId))
                    item.SaleName = saleDict[order.SaleId];

                // Lấy thông tin địa chỉ gửi/nhận
                var senderAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Sender);
                // With a null Addresses collection, both lookups yield null through ?. and both
                // blocks below are skipped. If several addresses share a type, only the first is
                // used.
                var receiverAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver);

                // A present address always sets all three sender fields, turning null parts into
                // "" so cells show blank text. A missing address leaves the mapped values
                // untouched.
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

                // Lấy thông tin kiện hàng
                if (order.Packages != null && order.Packages.Any())
                {
                    // Example: packages weighing 1.5 and 2 with names "Box", null and "Docs" give
                    // TotalPackages 2, TotalWeight 3.5 and PackageContent "Box; Docs". Empty names
                    // are dropped, so the separator never doubles.
                    item.TotalPackages = order.Packages.Count();
                    item.TotalWeight = order.Packages.Sum(p => p.Weight);
                    item.PackageContent = string.Join("; ", order.Packages.Select(p => p.Name).Where(c => !string.IsNullOrEmpty(c)));
                }

                exportItems.Add(item);
            }




            return exportItems;
        }

        public override void SetupHeaders(ExcelWorksheet worksheet)
        {
            // Header i goes to column i + 1, so this array's order defines the column numbers that
            // FillDataAsync and FormatWorksheet assume (24 columns).
            var headers = new[]
            {
                "STT", "Mã đơn hàng", "Mã đối tác", "Khách hàng", "Sale",
                "Người gửi", "Địa chỉ gửi", "SĐT gửi", "Người nhận", "Địa chỉ nhận", "SĐT nhận",
                "Trạng thái", "Trạng thái vật lý", "Số kiện", "Khối lượng (kg)", "KL tính cước (kg)",
                "Nội dung hàng", "Tổng cước phí", "Số tiền COD", "Loại thanh toán",
                "Thời gian tạo", "Thời gian lấy hàng", "Thời gian giao hàng", "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }

            // The range spans exactly the written headers, so header styling grows or shrinks with
            // the array.
            using var headerRange = worksheet.Cells[1, 1, 1, headers.Length];
            SetupHeaderStyle(headerRange);
        }

        public override async Task FillDataAsync(ExcelWorksheet worksheet, List<BasicOrderExportItem> exportItems)
        {
            // Data starts under the header row. stt is the 1-based sequence number, so it always
            // equals row - 1. An empty list writes nothing.
            int row = 2;
            int stt = 1;

            foreach (var item in exportItems)
            {
                worksheet.Cells[row, 1].Value = stt;
                worksheet.Cells[row, 2].Value = item.OrderCode;
                worksheet.Cells[row, 3].Value = item.PartnerCode;
                worksheet.Cells[row, 4].Value = item.CustomerName;
                worksheet.Cells[row, 5].Value = item.SaleName;
                worksheet.Cells[row, 6].Value = item.SenderName;
                worksheet.Cells[row, 7].Value = item.SenderAddress;
                worksheet.Cells[row, 8].Value = item.SenderPhone;
                worksheet.Cells[row, 9].Value = item.ReceiverName;
                worksheet.Cells[row, 10].Value = item.ReceiverAddress;
                worksheet.Cells[row, 11].Value = item.ReceiverPhone;
                worksheet.Cells[row, 12].Value = item.OrderStatus;
                worksheet.Cells[row, 13].Value = item.OrderPhysicalStatus;
                worksheet.Cells[row, 14].Value = item.TotalPackages;
                worksheet.Cells[row, 15].Value = item.TotalWeightKg;
                worksheet.Cells[row, 16].Value = item.ChargeWeightKg;
                worksheet.Cells[row, 17].Value = item.PackageContent;
                worksheet.Cells[row, 18].Value = item.TotalFee;
                worksheet.Cells[row, 19].Value = item.CollectAmount;
                worksheet.Cells[row, 20].Value = item.PayFeeType;
                worksheet.Cells[row, 21].Value = item.OrderCreatedTimeFormatted;
                worksheet.Cells[row, 22].Value = item.PickupTimeFormatted;
                worksheet.Cells[row, 23].Value = item.DeliveryTimeFormatted;
                // Column 24 is the last header. Writing past it would leave the cell without a
                // header and outside the styled range.
                worksheet.Cells[row, 24].Value = item.Note;

                row++;
                stt++;
            }
        }

        public override void FormatWorksheet(ExcelWorksheet worksheet, int dataRowCount)
        {
            // Data occupies rows 2 through dataRowCount + 1, e.g. 10 items give lastRow 11.
            // dataRowCount must match the number of rows FillDataAsync wrote.
            var lastRow = dataRowCount + 1;
            // Must equal the header count in SetupHeaders so the data style covers every written
            // column.
            const int totalColumns = 24; // Tổng số cột

            // Format cho vùng dữ liệu
            using (var dataRange = worksheet.Cells[2, 1, lastRow, totalColumns])
            {
                SetupDataStyle(dataRange);
            }

            // Format cột tiền tệ
            var currencyColumns = new[] { 18, 19 }; // Tổng cước phí, Số tiền COD
            foreach (var col in currencyColumns)
            {
                // Columns 18 and 19 hold TotalFee and CollectAmount in FillDataAsync.
                FormatCurrencyColumn(worksheet, col, 2, lastRow);
            }

            // Format số thập phân cho cân nặng
            var decimalColumns = new[] { 15, 16 }; // Khối lượng, KL tính cước
            foreach (var col in decimalColumns)
            {
                // Columns 15 and 16 hold TotalWeightKg and ChargeWeightKg, shown with 2 decimal
                // places.
                FormatDecimalColumn(worksheet, col, 2, lastRow, 2);
            }

            // Auto-fit tất cả cột
            worksheet.Cells.AutoFitColumns();

            // Set độ rộng tối thiểu cho một số cột quan trọng
            worksheet.Column(2).Width = 15; // Mã đơn hàng
            // These assignments run after auto-fit, so they replace the fitted width for these
            // columns even when the fitted width was larger.
            worksheet.Column(7).Width = 30; // Địa chỉ gửi
            worksheet.Column(10).Width = 30; // Địa chỉ nhận
            worksheet.Column(17).Width = 25; // Nội dung hàng
            worksheet.Column(24).Width = 20; // Ghi chú
        }

        public override string GetDefaultFileName(string prefix = null)
        {
            // A null or empty prefix uses the default base name. The local-time stamp in the form
            // yyyyMMdd_HHmmss is always appended, and no file extension is added.
            var baseName = string.IsNullOrEmpty(prefix) ? "DanhSachDonHang_CoBan" : prefix;
            return $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}";
        }
    }
}

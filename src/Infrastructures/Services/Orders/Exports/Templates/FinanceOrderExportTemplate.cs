/*
 * Builds the "Finance" Excel export, which flattens orders into TransferPaymentBillExportOrderItem
 * rows with 38 columns of order, fee, COD and stage data. Conversion follows the same steps as the
 * Basic template: one batched sale-name lookup, first sender and receiver address, and package
 * totals. ValidateDataAsync first rejects any batch containing an order with no OrderFin, and only
 * then defers to the base validation. The column layout differs from Basic: package content sits
 * in column 14, ahead of the counts. So SetupHeaders, FillDataAsync and FormatWorksheet here must
 * be kept in step with each other, not with Basic.
 */
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using OfficeOpenXml;


namespace Soldevel.BackEnd.Infrastructures.Services.Orders.Exports.Templates
{
    /// <summary>
    /// Template xuất Excel cho tài chính - sử dụng TransferPaymentBillExportOrderItem
    /// </summary>
    public class FinanceOrderExportTemplate : BaseOrderExportTemplate<TransferPaymentBillExportOrderItem>
    {
        /// <summary>
        /// Used only to resolve SaleId values to display names in one batched call.
        /// </summary>
        private readonly IUserService _userService;

        public FinanceOrderExportTemplate(IUserService userService)
        {
            _userService = userService;
        }

        public override string TemplateName => "Finance";
        public override string Description => "Template xuất Excel cho mục đích tài chính - TransferPaymentBill";
        public override string DefaultWorksheetName => "Danh sách đơn hàng - Tài chính";

        /// <summary>
        /// Produces one item per order, in input order. An empty input returns an empty list
        /// without calling the user service.
        /// </summary>
        public override async Task<List<TransferPaymentBillExportOrderItem>> ConvertOrdersToExportItemsAsync(List<Order> orders)
        {
            var exportItems = new List<TransferPaymentBillExportOrderItem>();

            // Lấy danh sách ID người phụ trách để lấy tên
            var saleIds = orders.Where(x => x.SaleId > 0).Select(x => x.SaleId).Distinct().ToList();
            // SaleIds of 0 or less are skipped and duplicates collapse, so each sale is fetched
            // once. The dictionary stays empty when there is nothing to look up.
            var saleDict = new Dictionary<int, string>();
            if (saleIds.Any())
            {
                var sales =   await _userService.GetByListIdAsync(saleIds);
                // FullName falls back to UserName only when it is null. Duplicate Ids in the
                // returned users would make ToDictionary throw.
                saleDict = sales.ToDictionary(s => s.Id, s => s.FullName ?? s.UserName);

            }


            foreach (var order in orders)
            {
                // Later assignments overwrite mapped values. SaleName keeps its mapped value when
                // the SaleId was not found.
                var item = order.MapTo<Order, TransferPaymentBillExportOrderItem>();

                // Map tên người phụ trách
                if (saleDict.ContainsKey(order.SaleId))
                    item.SaleName = saleDict[order.SaleId];

                // Lấy thông tin địa chỉ gửi/nhận
                var senderAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Sender);
                // A null Addresses collection makes both lookups null, so neither block runs. With
                // several addresses of one type, the first wins.
                var receiverAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver);

                // Null name, address or phone parts become "" so the cells are blank instead of
                // null.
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
                    // Package fields are only set when at least one package exists. Blank package
                    // names are left out of the "; "-joined content.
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
            // 17 general columns, 17 finance columns and 4 time/note columns give 38 headers.
            // Header i lands in column i + 1, and FillDataAsync must write values in this same
            // order.
            var headers = new[]
            {
                "STT", "Mã đơn hàng", "Mã đối tác", "Khách hàng", "Sale",
                "Người gửi", "Địa chỉ gửi", "SĐT gửi", "Người nhận", "Địa chỉ nhận", "SĐT nhận",
                "Trạng thái", "Trạng thái vật lý", "Nội dung hàng", "Số kiện", "Khối lượng (kg)", "KL tính cước (kg)",
                // Thông tin tài chính từ TransferPaymentBillOrderItem
                "Cước phí", "Phí COD", "Phí lấy hàng", "Phí giao hàng",
                "Giảm giá", "Tổng cước", "Loại thanh toán", "Số tiền COD",
                "COD bao gồm cước", "Trạng thái COD", "TransferFee", "Trạng thái TF",
                "Cước nguồn", "Trạng thái CN", "Cước đích", "Trạng thái CĐ", 
                "Số tiền đối soát",
                // Thời gian
                "Thời gian tạo", "Thời gian lấy hàng", "Thời gian giao hàng", "Ghi chú"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cells[1, i + 1].Value = headers[i];
            }

            // Styling covers exactly as many columns as there are headers.
            using var headerRange = worksheet.Cells[1, 1, 1, headers.Length];
            SetupHeaderStyle(headerRange);
        }

        public override async Task FillDataAsync(ExcelWorksheet worksheet, List<TransferPaymentBillExportOrderItem> exportItems)
        {
            // Rows start under the header, and stt stays equal to row - 1.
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
                // Package content is column 14 here, not 17 as in the Basic template, so the
                // weight columns shift to 16 and 17.
                worksheet.Cells[row, 14].Value = item.PackageContent;
                worksheet.Cells[row, 15].Value = item.TotalPackages;
                worksheet.Cells[row, 16].Value = item.TotalWeightKg;
                worksheet.Cells[row, 17].Value = item.ChargeWeightKg;
                // Tài chính
                worksheet.Cells[row, 18].Value = item.Fee;
                worksheet.Cells[row, 19].Value = item.CodFee;
                worksheet.Cells[row, 20].Value = item.PickupSubFee;
                worksheet.Cells[row, 21].Value = item.DeliverySubFee;
                worksheet.Cells[row, 22].Value = item.Discount;
                worksheet.Cells[row, 23].Value = item.TotalFee;
                worksheet.Cells[row, 24].Value = item.PayFeeType;
                worksheet.Cells[row, 25].Value = item.CollectAmount;
                // Written as the text "Có" or "Không" rather than an Excel boolean.
                worksheet.Cells[row, 26].Value = item.CodIncludeFee ? "Có" : "Không";
                // Each stage column sits right after the amount it describes (COD, TransferFee,
                // source fee, destination fee), and its value is written as-is.
                worksheet.Cells[row, 27].Value = item.CodStage;
                worksheet.Cells[row, 28].Value = item.TransferFeeAmount;
                worksheet.Cells[row, 29].Value = item.TransferFeeStage;
                worksheet.Cells[row, 30].Value = item.SourceFee;
                worksheet.Cells[row, 31].Value = item.SourceFeeStage;
                worksheet.Cells[row, 32].Value = item.DestFee;
                worksheet.Cells[row, 33].Value = item.DestFeeStage;
                worksheet.Cells[row, 34].Value = item.ReconciliationAmount;
        
                // Thời gian
                worksheet.Cells[row, 35].Value = item.OrderCreatedTimeFormatted;
                worksheet.Cells[row, 36].Value = item.PickupTimeFormatted;
                worksheet.Cells[row, 37].Value = item.DeliveryTimeFormatted;
                // Column 38 is the last header column, matching totalColumns in FormatWorksheet.
                worksheet.Cells[row, 38].Value = item.Note;

                row++;
                stt++;
            }
        }

        public override void FormatWorksheet(ExcelWorksheet worksheet, int dataRowCount)
        {
            // Data fills rows 2 to dataRowCount + 1, e.g. 5 items give lastRow 6.
            var lastRow = dataRowCount + 1;
            // Must equal the 38 headers written in SetupHeaders.
            const int totalColumns = 38; // Tổng số cột với tài chính đầy đủ

            // Format cho vùng dữ liệu
            using (var dataRange = worksheet.Cells[2, 1, lastRow, totalColumns])
            {
                SetupDataStyle(dataRange);
            }

            // Format cột tiền tệ
            var currencyColumns = new[] { 18, 19, 20, 21, 22, 23, 25, 28, 30, 32, 34 }; // Các cột tiền
            // The list covers the 11 money columns (fees, discount, total, COD amount, transfer,
            // source and destination fees, reconciliation). It skips column 24 (pay type) and the
            // stage and yes/no columns 26, 27, 29, 31 and 33.
            foreach (var col in currencyColumns)
            {
                FormatCurrencyColumn(worksheet, col, 2, lastRow);
            }

            // Format số thập phân cho cân nặng
            var decimalColumns = new[] { 16, 17 }; // Khối lượng, KL tính cước
            foreach (var col in decimalColumns)
            {
                // Columns 16 and 17 hold TotalWeightKg and ChargeWeightKg, shown with 2 decimal
                // places.
                FormatDecimalColumn(worksheet, col, 2, lastRow, 2);
            }

            // Auto-fit tất cả cột
            worksheet.Cells.AutoFitColumns();

            // Set độ rộng tối thiểu cho một số cột quan trọng
            worksheet.Column(2).Width = 15; // Mã đơn hàng
            // Set after auto-fit, so these widths replace the fitted ones. Column 14 is the
            // package content column in this layout.
            worksheet.Column(7).Width = 30; // Địa chỉ gửi
            worksheet.Column(10).Width = 30; // Địa chỉ nhận
            worksheet.Column(14).Width = 25; // Nội dung hàng
        }



        /// <summary>
        /// Validate dữ liệu trước khi xuất
        /// </summary>
        public override Task<BaseResult> ValidateDataAsync(List<Order> orders)
        {
            // If 3 orders lack OrderFin, the result is Fail with the count 3 in the message, and
            // the base validation is never reached.
            var result = new BaseResult();

            // Kiểm tra có đơn hàng nào thiếu thông tin tài chính không
            var ordersWithoutTransferPaymentBill = orders.Where(o => o.OrderFin == null).ToList();
            if (ordersWithoutTransferPaymentBill.Any())
            {
                result.Result = Result.Fail;
                result.Message = $"Có {ordersWithoutTransferPaymentBill.Count} đơn hàng không có thông tin tài chính";
                return Task.FromResult(result);
            }
            // Only a batch where every order has OrderFin gets the base template's checks and
            // result.
            return base.ValidateDataAsync(orders);
        }



        public override string GetDefaultFileName(string prefix = null)
        {
            // A null or empty prefix uses the finance default name. The local-time stamp in the
            // form yyyyMMdd_HHmmss is always appended, with no extension.
            var baseName = string.IsNullOrEmpty(prefix) ? "DanhSachDonHang_TaiChinh" : prefix;
            return $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}";
        }
    }
}

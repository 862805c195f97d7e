/*
 * Builds the option lists for the order list filter and turns a list of orders into a one-sheet
 * Excel workbook with EPPlus. PrepareOrderListFilterAsync fills the status, physical status and
 * fee payment type options from their enums. When a customer id is set, it also loads that
 * customer as the only customer option. CreateOrderExcelPackageAsync writes the header row, then
 * one row per order, then styles the sheet. The data writer must keep its column cursor in step
 * with the headers, which are chosen by the same export model flags. Two small private helper
 * types sit alongside: a Media equality comparer keyed on Id and an id/name pair.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Microsoft.EntityFrameworkCore;
using System;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Microsoft.AspNetCore.Mvc;
using OfficeOpenXml.Style;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public partial class OrderService : IOrderService
    {
        private static Random random = new Random();

        public async Task<OrderListFilter> PrepareOrderListFilterAsync(OrderListFilter filter)
        {
            // A null filter is replaced by a new one, so the method always returns an object it
            // can fill.
            var f = filter ?? new OrderListFilter();

            // Enum.GetValues yields one entry per name, so Distinct merges aliased names that
            // share a value. Each numeric value then appears once, and options are ordered by that
            // number. For example, if two names both map to 3, only one option with Id 3 remains.
            f.StatusOptions = Enum.GetValues<OrderStatus>().Distinct()
                .Select(x => new FilterOption
                {
                    Id = (int)x,
                    Name = GetEnumDescription(x)
                })
                .OrderBy(x => x.Id)
                .ToList();
            
            f.PhysicalStatusOptions = Enum.GetValues<OrderPhysicalStatus>().Distinct()
                .Select(x => new FilterOption
                {
                    Id = (int)x,
                    Name = GetEnumDescription(x)
                })
                .OrderBy(x => x.Id)
                .ToList();
            
            f.PayFeeTypeOptions = Enum.GetValues<Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType>().Distinct()
                .Select(x => new FilterOption
                {
                    Id = (int)x,
                    Name = GetEnumDescription(x)
                })
                .OrderBy(x => x.Id)
                .ToList();

            // Only a positive id triggers a lookup. The result is a one-item option list, so the
            // selected customer can be shown without loading every customer. If no customer is
            // found, CustomerOptions is left as it came in.
            if (f.CustomerId > 0)
            {
                var customer = await _customerService.GetById(f.CustomerId);
                if (customer != null && customer.Id > 0)
                {
                    f.CustomerOptions = new List<CustomerOption> { new CustomerOption
                    {
                        // Null text fields become empty strings.
                        Id = customer.Id,
                        FullName = customer.FullName ?? string.Empty,
                        PhoneNumber = customer.PhoneNumber ?? string.Empty,
                        UserName = customer.UserName ?? string.Empty
                    }};
                }
            }
            
            return await Task.FromResult(f);
        }
        
        private static string GetEnumDescription(Enum enumValue)
        {
            // Among the names of one value (aliases), the one that carries the description.
            return Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(enumValue);
        }
        
        /// <summary>
        /// The order of steps matters: formatting reads the sheet's used range and autofits on the
        /// written content, so it must run after the headers and data. The returned package is
        /// disposable and belongs to the caller.
        /// </summary>
        private Task<OfficeOpenXml.ExcelPackage> CreateOrderExcelPackageAsync(List<OrderItem> orders, OrderExcelExportModel model)
        {
            var package = new OfficeOpenXml.ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Danh sách đơn hàng");
            
            // Setup headers
            SetupOrderHeaders(worksheet, model);
            
            // Fill data
            FillOrderData(worksheet, orders, model);
            
            // Format cells
            FormatOrderWorksheet(worksheet, orders.Count);
            
            return Task.FromResult(package);
        }
        
        private void SetupOrderHeaders(OfficeOpenXml.ExcelWorksheet worksheet, OrderExcelExportModel model)
        {
            // The fifteen fixed columns are always written, including the six address columns when
            // addresses are excluded. Optional groups are appended after them, time track first
            // and then packages, and FillOrderData writes its columns in the same order.
            var headers = new List<string>
            {
                "STT", "Mã đơn hàng", "Mã đối tác", "Ngày tạo", "Trạng thái",
                "Trạng thái vật lý", "Phương thức thanh toán", "Tổng phí", "Số tiền thu",
                "Tên người gửi", "SĐT người gửi", "Địa chỉ gửi",
                "Tên người nhận", "SĐT người nhận", "Địa chỉ nhận"
            };
            
            if (model.IncludeTimeTrack)
            {
                headers.AddRange(new[] { "Thời gian lấy hàng", "Thời gian giao hàng", "Thời gian nhận tiền lấy hàng", "Thời gian nhận tiền giao hàng", "Thời gian nhận tiền chuyển khoản", "Thời gian nhận tiền cấn trừ COD" });
            }
            
            if (model.IncludePackages)
            {
                headers.AddRange(new[] { "Số gói hàng", "Tổng khối lượng" });
            }
            
            for (int i = 0; i < headers.Count; i++)
            {
                // EPPlus cells are 1-based, so header i lands in column i + 1.
                worksheet.Cells[1, i + 1].Value = headers[i];
            }
        }
        
        private void FillOrderData(OfficeOpenXml.ExcelWorksheet worksheet, List<OrderItem> orders, OrderExcelExportModel model)
        {
            // Row 1 holds the headers, so data starts at row 2.
            int row = 2;
            foreach (var order in orders)
            {
                var col = 1;
                
                // The sequence number is the row minus one, so the first order gets 1.
                worksheet.Cells[row, col++].Value = row - 1;
                worksheet.Cells[row, col++].Value = order.Code ?? "";
                worksheet.Cells[row, col++].Value = order.PartnerCode ?? "";
                // With FormatDates set, a day-first display string is written; otherwise a
                // sortable ISO-like string is written. Both are text, not Excel dates, and a null
                // time leaves the cell empty. In these custom formats, "/" and ":" follow the
                // current culture's separators.
                worksheet.Cells[row, col++].Value = model.FormatDates ? order.CreatedTime?.ToString("dd/MM/yyyy HH:mm") : order.CreatedTime?.ToString("yyyy-MM-ddTHH:mm:ss");
                worksheet.Cells[row, col++].Value = order.OrderOps?.StatusContent ?? "";
                worksheet.Cells[row, col++].Value = order.OrderOps?.PhysicalStatusStr ?? "";
                worksheet.Cells[row, col++].Value = order.OrderFin?.PayFeeTypeStr ?? "";
                worksheet.Cells[row, col++].Value = order.OrderFin?.TotalFee ?? 0;
                worksheet.Cells[row, col++].Value = order.OrderFin?.CollectAmount ?? 0;
                
                // If addresses are excluded or the order has none, the cursor skips six columns.
                // This keeps later groups lined up with their headers from column 16 on. Only the
                // first address of each type is used.
                if (model.IncludeAddresses && order.Addresses != null && order.Addresses.Any())
                {
                    var senderAddress = order.Addresses.FirstOrDefault(a => a.AddressType == AddressType.Source);
                    var receiverAddress = order.Addresses.FirstOrDefault(a => a.AddressType == AddressType.Destination);
                    
                    worksheet.Cells[row, col++].Value = senderAddress?.Name ?? "";
                    worksheet.Cells[row, col++].Value = senderAddress?.PhoneNumber1 ?? "";
                    worksheet.Cells[row, col++].Value = senderAddress?.FullAddress ?? "";
                    worksheet.Cells[row, col++].Value = receiverAddress?.Name ?? "";
                    worksheet.Cells[row, col++].Value = receiverAddress?.PhoneNumber1 ?? "";
                    worksheet.Cells[row, col++].Value = receiverAddress?.FullAddress ?? "";
                }
                else
                {
                    col += 6;
                }

                if (model.IncludeTimeTrack)
                {
                    var timeTrack = order.TimeTrack;
                    // A missing time track writes six empty strings, so the package columns that
                    // follow stay aligned.
                    if (timeTrack != null)
                    {
                        worksheet.Cells[row, col++].Value = model.FormatDates ? timeTrack.PickupTime?.ToString("dd/MM/yyyy HH:mm") : timeTrack.PickupTime?.ToString("yyyy-MM-ddTHH:mm:ss");
                        worksheet.Cells[row, col++].Value = model.FormatDates ? timeTrack.DeliveryDate?.ToString("dd/MM/yyyy HH:mm") : timeTrack.DeliveryDate?.ToString("yyyy-MM-ddTHH:mm:ss");
                        worksheet.Cells[row, col++].Value = model.FormatDates ? timeTrack.HeadSourceFeeTime?.ToString("dd/MM/yyyy HH:mm") : timeTrack.HeadSourceFeeTime?.ToString("yyyy-MM-ddTHH:mm:ss");
                        worksheet.Cells[row, col++].Value = model.FormatDates ? timeTrack.HeadDestFeeTime?.ToString("dd/MM/yyyy HH:mm") : timeTrack.HeadDestFeeTime?.ToString("yyyy-MM-ddTHH:mm:ss");
                        worksheet.Cells[row, col++].Value = model.FormatDates ? timeTrack.HeadTransferFeeTime?.ToString("dd/MM/yyyy HH:mm") : timeTrack.HeadTransferFeeTime?.ToString("yyyy-MM-ddTHH:mm:ss");
                        worksheet.Cells[row, col++].Value = model.FormatDates ? timeTrack.HeadDeductCodFeeTime?.ToString("dd/MM/yyyy HH:mm") : timeTrack.HeadDeductCodFeeTime?.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    else
                    {
                        worksheet.Cells[row, col++].Value = "";
                        worksheet.Cells[row, col++].Value = "";
                        worksheet.Cells[row, col++].Value = "";
                        worksheet.Cells[row, col++].Value = "";
                        worksheet.Cells[row, col++].Value = "";
                        worksheet.Cells[row, col++].Value = "";
                    }
                }
                
                // Writes the package count and the summed weight; an empty collection gives 0 and
                // 0. A null Packages skips both columns only when packages are included, since
                // otherwise no package headers exist.
                if (model.IncludePackages && order.Packages != null)
                {
                    worksheet.Cells[row, col++].Value = order.Packages.Count();
                    worksheet.Cells[row, col++].Value = order.Packages.Sum(p => p.Weight);
                }
                else if (model.IncludePackages)
                {
                    col += 2;
                }

                row++;
            }
        }
        
        private void FormatOrderWorksheet(OfficeOpenXml.ExcelWorksheet worksheet, int dataRowCount)
        {
            // Dimension is null only on an empty sheet, and the fallback of 15 matches the fixed
            // header count. The styled header range runs to the last used column, including any
            // optional groups.
            var headerRange = worksheet.Cells[1, 1, 1, worksheet.Dimension?.End.Column ?? 15];
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
            headerRange.Style.Fill.BackgroundColor.SetColor(global::System.Drawing.Color.LightCoral);
            headerRange.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            
            worksheet.Cells.AutoFitColumns();
            
            // Borders cover the header plus one row per order, so 3 orders give rows 1 to 4. The
            // columns run to the last used column.
            var dataRange = worksheet.Cells[1, 1, dataRowCount + 1, worksheet.Dimension?.End.Column ?? 15];
            dataRange.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Right.Style = ExcelBorderStyle.Thin;
            dataRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
        }

        /// <summary>
        /// Two Media count as equal when their Ids match, whatever their other fields. Two nulls
        /// are equal through the reference check, and one null is never equal to a non-null. The
        /// hash uses only Id, which agrees with Equals, so the comparer works with Distinct or
        /// hash-based sets.
        /// </summary>
        private class MediaComparer : IEqualityComparer<Media>
        {
            public bool Equals(Media x, Media y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x is null) return false;
                if (y is null) return false;
                return x.Id.Equals(y.Id);
            }

            public int GetHashCode(Media obj)
            {
                return obj.Id.GetHashCode();
            }
        }

        /// <summary>
        /// Pairs an integer id with a name.
        /// </summary>
        private class AgencyNameDto
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
    }
}

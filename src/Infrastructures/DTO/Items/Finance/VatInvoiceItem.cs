namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

/// <summary>
/// DTO for VatInvoice entity used in UI display and business logic
/// </summary>
public class VatInvoiceItem
{
    /// <summary>
    /// Synced VAT invoice record. The status, direction and check result are raw integers whose
    /// display names are mapped below; any code not listed yields an empty name.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Mẫu số hóa đơn
    /// </summary>
    public int TemplateCode { get; set; }

    /// <summary>
    /// Ký hiệu hóa đơn
    /// </summary>
    public string InvoiceSymbol { get; set; }

    /// <summary>
    /// Số hiệu hóa đơn
    /// </summary>
    public string InvoiceNumber { get; set; }

    /// <summary>
    /// Ngày lập hóa đơn
    /// </summary>
    public DateTimeOffset IssueDate { get; set; }

    /// <summary>
    /// Mã số thuế bên bán
    /// </summary>
    public string SellerTaxCode { get; set; }

    /// <summary>
    /// Tên bên bán
    /// </summary>
    public string SellerName { get; set; }

    /// <summary>
    /// Mã số thuế bên mua
    /// </summary>
    public string BuyerTaxCode { get; set; }

    /// <summary>
    /// Tên bên mua
    /// </summary>
    public string BuyerName { get; set; }

    /// <summary>
    /// Trị giá hàng hóa dịch vụ chưa thuế
    /// </summary>
    public decimal AmountBeforeTax { get; set; }

    /// <summary>
    /// Tiền thuế hàng hóa dịch vụ
    /// </summary>
    public decimal TaxAmount { get; set; }

    /// <summary>
    /// Tổng tiền thanh toán hàng hóa dịch vụ
    /// </summary>
    public decimal TotalAmount { get; set; }

    /// <summary>
    /// Loại tiền tệ
    /// </summary>
    public string Currency { get; set; }

    /// <summary>
    /// Trạng thái hóa đơn (1=Mới, 2=Thay thế, 3=Điều chỉnh, 4=Bị thay thế, 5=Bị điều chỉnh, 6=Hủy)
    /// </summary>
    public int Status { get; set; }

    /// <summary>
    /// Trạng thái hóa đơn description
    /// </summary>
    public string StatusName
    {
        get
        {
            // Only codes 1 to 6 have names; 0 or any new code shows blank rather than throwing.
            return Status switch
            {
                1 => "Hóa đơn mới",
                2 => "Hóa đơn thay thế",
                3 => "Hóa đơn điều chỉnh",
                4 => "Hóa đơn đã bị thay thế",
                5 => "Hóa đơn đã bị điều chỉnh",
                6 => "Hóa đơn đã bị hủy",
                _ => ""
            };
        }
    }

    /// <summary>
    /// Ghi chú hóa đơn
    /// </summary>
    public string Note { get; set; }

    /// <summary>
    /// Thời gian đồng bộ
    /// </summary>
    public DateTimeOffset SyncTime { get; set; }

    /// <summary>
    /// Chiều hóa đơn (2=Mua vào, còn lại=Bán ra)
    /// </summary>
    public int InvoiceDirection { get; set; }

    /// <summary>
    /// Chiều hóa đơn description
    /// </summary>
    public string InvoiceDirectionName
    {
        get
        {
            // Only 2 is treated as purchase; every other value, including 0, reads as sales.
            return InvoiceDirection switch
            {
                2 => "Mua vào",
                _ => "Bán ra"
            };
        }
    }

    /// <summary>
    /// Tình trạng hóa đơn
    /// </summary>
    public int InvoiceCheckResult { get; set; }

    /// <summary>
    /// Tình trạng hóa đơn description
    /// </summary>
    public string InvoiceCheckResultName
    {
        get
        {
            // Codes 0 to 8 are named; 0 is a real state here, so a default int does not mean
            // unchecked. Unknown codes show blank.
            return InvoiceCheckResult switch
            {
                0 => "Cục Thuế đã nhận",
                1 => "Đang tiến hành kiểm tra điều kiện cấp mã",
                2 => "CQT từ chối hóa đơn theo từng lần phát sinh",
                3 => "Hóa đơn đủ điều kiện cấp mã",
                4 => "Hóa đơn không đủ điều kiện cấp mã",
                5 => "Đã cấp mã hóa đơn",
                6 => "Cục Thuế đã nhận không mã",
                7 => "Đã kiểm tra định kỳ HĐĐT không có mã",
                8 => "Cục Thuế đã nhận HĐ có mã từ MTT",
                _ => ""
            };
        }
    }
}

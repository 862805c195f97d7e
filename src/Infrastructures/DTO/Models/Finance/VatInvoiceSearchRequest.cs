using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Model tìm kiếm hóa đơn VAT đầu vào
    /// </summary>
    public class VatInvoiceSearchRequest
    {
        /// <summary>
        /// Từ khóa tìm kiếm (số hóa đơn, MST người bán)
        /// </summary>
        public string? Keyword { get; set; }

        /// <summary>
        /// Từ ngày
        /// </summary>
        public DateTimeOffset? FromDate { get; set; }

        /// <summary>
        /// Đến ngày
        /// </summary>
        public DateTimeOffset? ToDate { get; set; }

        /// <summary>
        /// Mã số thuế người bán
        /// </summary>
        public string? SellerTaxCode { get; set; }

        /// <summary>
        /// Mã số thuế công ty mua
        /// </summary>
        public string? BuyerTaxCode { get; set; }

        /// <summary>
        /// Trạng thái hóa đơn
        /// </summary>
        public int? Status { get; set; }
    }
}

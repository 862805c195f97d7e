namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả báo cáo tiền khách nợ
    /// </summary>
    public class CustomerArResult
    {
        // Tổng hợp
        public decimal TotalCustomerDebt { get; set; }
        /// <summary>
        /// Order and customer counts go with TotalCustomerDebt for the whole report, not only the
        /// current page.
        /// </summary>
        public int TotalDebtOrderCount { get; set; }
        public int TotalDebtCustomerCount { get; set; }

        // Chia theo trạng thái đơn
        public decimal PendingDebt { get; set; } // Chờ phân công
        public int PendingCount { get; set; }
        public decimal InProgressDebt { get; set; } // Đang phân công
        public int InProgressCount { get; set; }
        public decimal DeliveredDebt { get; set; } // Đã phát
        public int DeliveredCount { get; set; }

        // Danh sách khách nợ
        public List<CustomerDebtItem> CustomerDebts { get; set; } = new();

        // Phân trang
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 15;
        public int TotalPages { get; set; }
    }

    /// <summary>
    /// Chi tiết nợ của 1 khách
    /// </summary>
    public class CustomerDebtItem
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public decimal TotalDebt { get; set; }
        /// <summary>
        /// Thousands-grouped with no decimals, so 1234567.5 shows as 1,234,568; grouping follows
        /// the current culture.
        /// </summary>
        public string TotalDebtDisplay => TotalDebt.ToString("#,##0");
        public int OrderCount { get; set; }
        public DateTimeOffset? OldestOrderDate { get; set; }
        /// <summary>
        /// Empty string when the customer has no oldest order date.
        /// </summary>
        public string OldestOrderDateDisplay => OldestOrderDate?.ToString("dd/MM/yyyy") ?? "";

        // Breakdown by order status
        public decimal PendingDebt { get; set; }         // status 20
        public string PendingDebtDisplay => PendingDebt.ToString("#,##0");
        public int PendingCount { get; set; }
        public decimal InProgressDebt { get; set; }      // status 30,40
        public string InProgressDebtDisplay => InProgressDebt.ToString("#,##0");
        public int InProgressCount { get; set; }
        public decimal DeliveredDebt { get; set; }       // status 50
        public string DeliveredDebtDisplay => DeliveredDebt.ToString("#,##0");
        public int DeliveredCount { get; set; }

        public int SaleId { get; set; }
        public string SaleName { get; set; } = string.Empty;
    }
}

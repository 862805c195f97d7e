using Soldevel.BackEnd.Infrastructures.Services.Finance;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports
{
    /// <summary>
    /// Phạm vi sales được tổng trong doanh số — cùng khái niệm ghi ở
    /// ReconciliationVisibility: không giới hạn = không lọc, requestedSaleId = chỉ sale đó,
    /// otherwise = các sales duyệt được. SaleIdsCsv ghép từ id kiểu int (VisibleStaffIds).
    /// </summary>
    public sealed class SaleRevenueScope
    {
        /// <summary>False = no visibility at all; never widened to everything.</summary>
        public bool CanRead { get; private init; }

        /// <summary>Null = no filter, whole report (unrestricted visibility).</summary>
        public string SaleIdsCsv { get; private init; }

        /// <summary>
        /// Defaults leave CanRead false, so a blocked scope can never read as unrestricted.
        /// </summary>
        internal static SaleRevenueScope Blocked() => new();
        internal static SaleRevenueScope Unlimited() => new() { CanRead = true };
        internal static SaleRevenueScope Of(string saleIdsCsv) => new() { CanRead = true, SaleIdsCsv = saleIdsCsv };
    }

    public static class OrderRevenueSaleScope
    {
        public static SaleRevenueScope Resolve(
            ReconciliationVisibility visibility,
            int? requestedSaleId)
        {
            // Missing or empty visibility yields no access rather than falling through to the
            // unrestricted branch.
            if (visibility == null || visibility.IsEmpty)
            {
                return SaleRevenueScope.Blocked();
            }

            // Zero or negative ids are treated as "no specific sale requested".
            if (requestedSaleId.HasValue && requestedSaleId.Value > 0)
            {
                visibility = visibility.Narrow(requestedSaleId.Value);

                // Narrowing to someone outside the visible range gives an empty report, never widened access.
                if (visibility.IsEmpty)
                {
                    return SaleRevenueScope.Blocked();
                }
            }

            // Only unrestricted visibility yields a null SaleIdsCsv; otherwise the ids are joined
            // with commas, e.g. 3, 7 gives "3,7".
            return visibility.Unrestricted
                ? SaleRevenueScope.Unlimited()
                : SaleRevenueScope.Of(string.Join(",", visibility.VisibleStaffIds));
        }
    }
}

/*
 * Turns a user's role names into five yes/no flags covering the revenue pages, export and order
 * lookup. It also checks a numeric dimension code against those flags. The Founder role grants
 * every flag; otherwise each flag needs its own role name.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports
{
    /// <summary>
    /// Quyền theo nút menu cho 3 trang doanh số (group RevenueReport).
    /// Founder luôn thấy tất cả; lọc saleId không nằm ở đây.
    /// </summary>
    public static class RevenueReportNavPermissions
    {
        private const string Founder = "Founder";

        public const string ByAgency = "RevenueReport.OrderRevenueByAgency";
        public const string ByTeam = "RevenueReport.OrderRevenueByTeam";
        public const string ByWard = "RevenueReport.OrderRevenueByWard";
        public const string Export = "RevenueReport.Export";

        /// <summary>Quyền nút "Tra cứu đơn" (nhóm Order), dùng chung cho 3 trang doanh số.</summary>
        public const string TrackOrder = "Order.OrderdetailWithUnits";

        public const int DimensionAgency = 1;
        public const int DimensionTeam = 2;
        public const int DimensionWard = 3;

        public static RevenueReportNavFlags Resolve(IReadOnlyCollection<string> roles)
        {
            if (roles == null || roles.Count == 0)
            {
                // Null or empty roles give all flags false rather than an exception.
                return new RevenueReportNavFlags(false, false, false, false, false);
            }

            // Founder is checked once, and Has then grants every flag without looking at the other
            // roles.
            var founder = roles.Contains(Founder);
            bool Has(string role) => founder || roles.Contains(role);

            return new RevenueReportNavFlags(
                CanViewByAgency: Has(ByAgency),
                CanViewByTeam: Has(ByTeam),
                CanViewByWard: Has(ByWard),
                CanExport: Has(Export),
                CanTrackOrder: Has(TrackOrder));
        }

        /// <summary>
        /// Maps dimension codes 1–3 to their page flags. Any other code, such as 0, is denied.
        /// </summary>
        public static bool CanViewDimension(RevenueReportNavFlags flags, int dimension)
            => dimension switch
            {
                DimensionAgency => flags.CanViewByAgency,
                DimensionTeam => flags.CanViewByTeam,
                DimensionWard => flags.CanViewByWard,
                _ => false,
            };
    }

    /// <summary>
    /// The result of Resolve. Resolve's all-false constructor call depends on the order of these
    /// positional parameters.
    /// </summary>
    public sealed record RevenueReportNavFlags(
        bool CanViewByAgency,
        bool CanViewByTeam,
        bool CanViewByWard,
        bool CanExport,
        bool CanTrackOrder);
}

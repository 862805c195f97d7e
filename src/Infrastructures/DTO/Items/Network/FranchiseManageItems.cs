/*
 * Holds the franchise business plan: the saved parameters and the per-tier daily volumes, the
 * outcome of saving, and a computed preview with first-month, yearly and monthly figures. Every
 * class holds data only, except the save result, whose factories set Result, Message, IsForbidden
 * and Errors together. A caller can read either the single Message or the full Errors list. No
 * calculation is done here: totals, revenue, cost and profit all arrive already filled in.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network
{
    /// <summary>
    /// Kế hoạch kinh doanh nhượng quyền.
    /// </summary>
    public class FranchiseBusinessPlanItem
    {
        public string Stamp { get; set; } = string.Empty;

        /// <summary>
        /// Setting is nullable, so a plan item can be returned with tiers but without any
        /// parameters.
        /// </summary>
        public FranchiseBusinessPlanSettingItem? Setting { get; set; }

        public int MaxPreviewWards { get; set; }

        public List<FranchiseTierVolumeItem> Tiers { get; set; } = [];

        public DateTimeOffset? UpdatedTime { get; set; }

        public string? UpdatedByUserName { get; set; }
    }

    /// <summary>
    /// Một dòng lưu lượng mặc định theo phân cấp phường.
    /// </summary>
    public class FranchiseTierVolumeItem
    {
        public int Id { get; set; }
        public byte Tier { get; set; }
        public string Label { get; set; } = string.Empty;
        public decimal DeliveryPerDay { get; set; }
        public decimal PickupPerDay { get; set; }
        public decimal SalesPerDay { get; set; }
        /// <summary>
        /// TotalPerDay is a stored value of its own and is not computed from the delivery, pickup
        /// and sales figures in this class.
        /// </summary>
        public decimal TotalPerDay { get; set; }
    }

    public class FranchiseBusinessPlanSettingItem
    {
        /// <summary>
        /// Fees and costs are long, the two growth rates are decimal, and the ramp and working-day
        /// values are int.
        /// </summary>
        public long DeliveryFee { get; set; }
        public long PickupFee { get; set; }
        public long SalesMargin { get; set; }
        public int WorkingDays { get; set; }
        public long DispatcherCost { get; set; }
        public long DriverCost { get; set; }
        public long TruckRentalCost { get; set; }
        public long FuelCost { get; set; }
        public long PremisesCost { get; set; }
        public int OrdersPerTruck { get; set; }
        public decimal GrowthYear1Percent { get; set; }
        public decimal GrowthYear2Percent { get; set; }
        public int RampMonth1Percent { get; set; }
        public bool CostScaleByOffice { get; set; }
        public string? IntroText { get; set; }
        public string? AssumptionNote { get; set; }
        public string? Disclaimer { get; set; }
    }

    public class FranchiseBusinessPlanSaveResult : BaseResult
    {
        public bool IsForbidden { get; set; }
        public List<string> Errors { get; set; } = [];

        public static FranchiseBusinessPlanSaveResult Ok(string message = "")
            => new FranchiseBusinessPlanSaveResult { Result = Result.Ok, Message = message };

        /// <summary>
        /// Forbidden sets IsForbidden to true with a fixed message and leaves Errors empty.
        /// </summary>
        public static FranchiseBusinessPlanSaveResult Forbidden()
            => new FranchiseBusinessPlanSaveResult
            {
                Result = Result.NotOk,
                IsForbidden = true,
                Message = "Bạn không có quyền sửa tham số kế hoạch kinh doanh.",
            };

        /// <summary>
        /// Errors holds exactly the one message, so Message and Errors[0] always show the same
        /// text.
        /// </summary>
        public static FranchiseBusinessPlanSaveResult Invalid(string message)
            => new FranchiseBusinessPlanSaveResult
            {
                Result = Result.NotOk,
                Message = message,
                Errors = [message],
            };

        /// <summary>
        /// With the single error "X", Message is "X"; with three errors it is "Có 3 chỗ chưa hợp
        /// lệ."; with an empty list it is "Có 0 chỗ chưa hợp lệ.". The list is stored as passed, so
        /// later changes by the caller show up in Errors, and a null list throws at errors.Count.
        /// </summary>
        public static FranchiseBusinessPlanSaveResult Invalid(List<string> errors)
            => new FranchiseBusinessPlanSaveResult
            {
                Result = Result.NotOk,
                Message = errors.Count == 1 ? errors[0] : $"Có {errors.Count} chỗ chưa hợp lệ.",
                Errors = errors,
            };
    }

    /// <summary>
    /// FirstMonth, Year1 and Year2 are nullable, so a preview can come back with only the ward
    /// counts and the state filled.
    /// </summary>
    public class FranchiseBusinessPlanPreviewItem
    {
        public string State { get; set; } = string.Empty;
        public int TieredWards { get; set; }
        public int WardCount { get; set; }
        public string? PackageName { get; set; }
        public int Offices { get; set; }
        public int RampPercent { get; set; }
        public decimal PotentialDelivery { get; set; }
        public decimal PotentialPickup { get; set; }
        public decimal PotentialSales { get; set; }
        public decimal PotentialOrders { get; set; }
        public FranchiseBusinessPlanFirstMonthItem? FirstMonth { get; set; }
        public FranchiseBusinessPlanYearItem? Year1 { get; set; }
        public FranchiseBusinessPlanYearItem? Year2 { get; set; }
        /// <summary>
        /// Milestones and Months share one row type, so a row means the same thing in both lists.
        /// </summary>
        public List<FranchiseBusinessPlanMonthItem> Milestones { get; set; } = [];

        public List<FranchiseBusinessPlanMonthItem> Months { get; set; } = [];
    }

    /// <summary>
    /// Tháng đầu tham chiếu: doanh thu, chi phí và lợi nhuận.
    /// </summary>
    public class FranchiseBusinessPlanFirstMonthItem
    {
        /// <summary>
        /// Revenue, Cost and Profit are separate stored fields and are not derived from the
        /// per-line values in this class.
        /// </summary>
        public decimal DeliveryOrders { get; set; }

        public decimal PickupOrders { get; set; }
        public decimal SalesOrders { get; set; }
        public decimal OrdersPerDay { get; set; }
        public decimal DeliveryRevenue { get; set; }
        public decimal PickupRevenue { get; set; }
        public decimal SalesRevenue { get; set; }
        public decimal Revenue { get; set; }
        /// <summary>
        /// Trucks and Offices are whole numbers, while the order counts and money values are
        /// decimal.
        /// </summary>
        public int Trucks { get; set; }
        public int Offices { get; set; }
        public decimal DispatcherCost { get; set; }
        public decimal DriverCost { get; set; }
        public decimal TruckRentalCost { get; set; }
        public decimal FuelCost { get; set; }
        public decimal PremisesCost { get; set; }
        public decimal Cost { get; set; }
        public decimal Profit { get; set; }
    }
}

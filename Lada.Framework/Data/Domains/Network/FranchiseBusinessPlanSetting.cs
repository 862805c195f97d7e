using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Các giả định của phương án kinh doanh nhượng quyền (một dòng dùng chung).</summary>
public class FranchiseBusinessPlanSetting : BaseEntityWithKey<int>
{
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

    /// <summary>Percent, 12.5 meaning 12.5%.</summary>
    public decimal GrowthYear1Percent { get; set; }
    public decimal GrowthYear2Percent { get; set; }

    /// <summary>Whole percent of a normal month reached in the first month.</summary>
    public int RampMonth1Percent { get; set; }
    public bool CostScaleByOffice { get; set; }
    public string? IntroText { get; set; }
    public string? AssumptionNote { get; set; }
    public string? Disclaimer { get; set; }
}

/*
 * Defines the string codes that identify each KPI source, grouped by prefix into driver, hr, sales
 * and agency codes. Each provider returns one of these constants as its Code, and All collects the
 * eleven codes into one set for membership checks.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Source Code của KpiDefinition — khớp chính xác với KpiActualProvider.Code.
/// </summary>
public static class KpiSourceCodes
{
    /// <summary>
    /// Providers return these constants as their Code, so DriverPickupCountProvider.Code is
    /// DriverPickupCount and DriverDeliveryCountProvider.Code is DriverDeliveryCount.
    /// </summary>
    public const string DriverPickupCount = "driver.pickup-count";
    public const string DriverDeliveryCount = "driver.delivery-count";
    public const string DriverDeliveryRate = "driver.delivery-rate";

    public const string HrOnboardCount = "hr.onboard-count";

    public const string SalesNewCustomers = "sales.new-customers";
    public const string SalesActiveCustomers = "sales.active-customers";
    public const string SalesRevenue = "sales.revenue";
    public const string SalesOrderCount = "sales.order-count";

    public const string AgencyRevenue = "agency.revenue";
    public const string AgencyDriverProductivity = "agency.driver-productivity";
    public const string AgencyOnboardCount = "agency.onboard-count";

    /// <summary>Toàn bộ Source Code đang được code hỗ trợ.</summary>
    public static readonly HashSet<string> All = new()
    {
        DriverPickupCount, DriverDeliveryCount, DriverDeliveryRate,
        HrOnboardCount,
        SalesNewCustomers, SalesActiveCustomers, SalesRevenue, SalesOrderCount,
        AgencyRevenue, AgencyDriverProductivity, AgencyOnboardCount
    };
}

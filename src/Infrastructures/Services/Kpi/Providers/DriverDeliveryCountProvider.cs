/*
 * Specializes the shared driver productivity base so that it totals the DeliveryCount of every
 * report row for the subject driver.
 */
using System.Data;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>driver.delivery-count — Số lần delivery của chính lái xe.</summary>
public class DriverDeliveryCountProvider : DriverProductivityProviderBase
{
    public DriverDeliveryCountProvider(IDbConnection dbConnection) : base(dbConnection) { }

    public override string Code => KpiSourceCodes.DriverDeliveryCount;

    /// <summary>
    /// This name only labels the detail JSON. SumOf is what picks the value that gets summed.
    /// </summary>
    protected override string SourceColumnName => "DeliveryCount";

    protected override int SumOf(DriverProductivityReportByDateItem row) => row.DeliveryCount;
}

/*
 * Specializes the shared driver productivity base so that it totals the PickupCount of every
 * report row for the subject driver.
 */
using System.Data;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>driver.pickup-count — Số lần pickup của chính lái xe.</summary>
public class DriverPickupCountProvider : DriverProductivityProviderBase
{
    public DriverPickupCountProvider(IDbConnection dbConnection) : base(dbConnection) { }

    public override string Code => KpiSourceCodes.DriverPickupCount;

    /// <summary>
    /// This name only labels the detail JSON. SumOf chooses the summed value.
    /// </summary>
    protected override string SourceColumnName => "PickupCount";

    protected override int SumOf(DriverProductivityReportByDateItem row) => row.PickupCount;
}

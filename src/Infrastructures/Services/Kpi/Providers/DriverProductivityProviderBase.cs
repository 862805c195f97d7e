using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;
using Lada.Framework.Data.Enums;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>
/// Base chung cho Provider hiệu suất lái xe (gọi cùng 1 Report SP).
/// Driver-level (AppliesTo=Staff), subject.Id = driverUserId.
/// SP sp_GetDriverProductivityReportByDate nhận DriverIds dạng CHUỖI — truyền
/// context.SubjectId.ToString() (1 lái xe) để tính riêng cho từng lái xe.
/// </summary>
public abstract class DriverProductivityProviderBase : IKpiActualProvider
{
    private const string StoreName = "sp_GetDriverProductivityReportByDate";

    private readonly IDbConnection _dbConnection;

    public abstract string Code { get; }
    public KpiSubjectKind AppliesTo => KpiSubjectKind.Staff;

    protected DriverProductivityProviderBase(IDbConnection dbConnection)
    {
        _dbConnection = dbConnection;
    }

    protected abstract int SumOf(DriverProductivityReportByDateItem row);
    protected abstract string SourceColumnName { get; }

    public async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
    {
        var parameters = new DynamicParameters();
        parameters.Add("FromDate", context.FromDate);
        parameters.Add("ToDate", context.ToDate);
        // DriverIds là CHUỖI; SubjectId ở đây là 1 driver cụ thể nên truyền thẳng SubjectId.ToString().
        parameters.Add("DriverIds", context.SubjectId.ToString());

        var sqlCommand = new CommandDefinition(
            StoreName,
            parameters,
            commandType: CommandType.StoredProcedure);
        var rows = (await _dbConnection.QueryAsync<DriverProductivityReportByDateItem>(sqlCommand)).ToList();
        // Zero when the procedure returns no rows for this driver in the range.
        var total = rows.Sum(SumOf);

        var detailJson = JsonConvert.SerializeObject(new
        {
            storeProcedure = StoreName,
            sourceColumn = SourceColumnName,
            context.FromDate,
            context.ToDate,
            context.SubjectId,
            rowCount = rows.Count
        });

        return KpiActualResult.From(total, detailJson);
    }
}

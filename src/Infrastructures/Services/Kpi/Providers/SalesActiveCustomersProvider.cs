/*
 * Counts one sales user's active customers as of the context's ToDate by calling the customer
 * activity service, then returns that count together with a JSON evidence record. The provider
 * reports itself as point-in-time, and only ToDate and SubjectId are read; FromDate plays no part
 * in the result.
 */
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.Data.Enums;
namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers
{
    /// <summary>Số KH hoạt động thực tế (sp_GetActiveCustomersBySale) trong cửa sổ 3 tháng đến ToDate.</summary>
    public class SalesActiveCustomersProvider : IKpiActualProvider
    {
        private readonly ICustomerActivityService _customerActivityService;

        public SalesActiveCustomersProvider(ICustomerActivityService customerActivityService)
        {
            _customerActivityService = customerActivityService;
        }

        public string Code => KpiSourceCodes.SalesActiveCustomers;
        public KpiSubjectKind AppliesTo => KpiSubjectKind.User;
        public bool IsPointInTime => true;

        public async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
        {
            // The subject id is wrapped in a one-element list, and the KPI value is simply the
            // number of entries the service returns.
            var activity = await _customerActivityService.GetByActivityAsync(context.ToDate, new List<int> { context.SubjectId }, true);
            var count    = activity.Count;
            // The property names become JSON keys in the stored evidence, so renaming them changes
            // what readers of that metadata see.
            var evidence = new
            {
                Theo    = "sp_GetActiveCustomersBySale (Customer.ManagerId + đơn giao thành công 3 tháng gần nhất)",
                MocChot = context.ToDate,
                Cua_so  = "3 tháng trượt tính lùi từ MocChot",
                UserId  = context.SubjectId,
                So_khach = count
            };
            return KpiActualResult.From(count, Newtonsoft.Json.JsonConvert.SerializeObject(evidence));
        }
    }
}

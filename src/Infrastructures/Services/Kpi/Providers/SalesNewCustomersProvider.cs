/*
 * Counts the customers managed by the subject user whose CreatedTime falls inside the context's
 * period, with the filtering and counting done in the database. It returns the count along with a
 * JSON record of the period and user that were used.
 */
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers
{
    /// <summary>
    /// Số KH mới thực tế — plan §7.11b: dùng Customer.ManagerId + Customer.CreatedTime.
    /// </summary>
    public class SalesNewCustomersProvider : IKpiActualProvider
    {
        private readonly IRepository<Customer> _customerRepository;

        public SalesNewCustomersProvider(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public string Code => KpiSourceCodes.SalesNewCustomers;
        public KpiSubjectKind AppliesTo => KpiSubjectKind.User;

        public async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
        {
            // Both bounds are inclusive and compared with their time parts intact, unlike the
            // revenue providers, which truncate to .Date. If ToDate is midnight, customers created
            // later that day are not counted.
            var count = await _customerRepository.Query()
                .Where(c => c.ManagerId == context.SubjectId
                            && c.CreatedTime >= context.FromDate
                            && c.CreatedTime <= context.ToDate)
                .CountAsync();

            // Unlike the active-customers evidence, this record leaves out the count itself. Only
            // the criteria are stored.
            var evidence = new
            {
                Theo = "Customer.CreatedTime + Customer.ManagerId",
                TuNgay = context.FromDate,
                DenNgay = context.ToDate,
                UserId = context.SubjectId
            };

            return KpiActualResult.From(count, Newtonsoft.Json.JsonConvert.SerializeObject(evidence));
        }
    }
}

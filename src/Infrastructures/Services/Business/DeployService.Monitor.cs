using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
   
    {
        /// <summary>
        /// Returns one page of monitor rows plus the total row count. Any exception is passed on
        /// to the caller, so a failure is not mistaken for an empty page.
        /// </summary>
        public async Task<(List<DeployMonitorItem>, int)> GetDeployMonitor(int pageNumber = 1, int pageSize = 10, int agencyId = 0)
        {
            List<DeployMonitorItem> monitorItems = new();
            int totalRecords = 0;
            string storedProcedure = "Deploy_GetDriverMonitor";

            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("PageNumber", pageNumber);
                parameters.Add("PageSize", pageSize);
                parameters.Add("AgencyId", agencyId);

                // The procedure must return the total count as its first result set and the rows
                // second, because the reads below consume them in that order.
                var multi = await _dbConnection.QueryMultipleAsync(storedProcedure, parameters, commandType: CommandType.StoredProcedure);

                // Read total records first
                totalRecords = await multi.ReadSingleAsync<int>();

                // Read the paginated result
                monitorItems = (await multi.ReadAsync<DeployMonitorItem>()).ToList();
            }
            catch(Exception)
            {
                throw;
            }

            return (monitorItems, totalRecords);
        }

    }
}

/*
 * Reads deploy locations for orders by calling the stored procedure "Deploy_GetLocation" through
 * Dapper on the injected connection and mapping each row to DeployLocationItem. Both overloads
 * turn their enum lists into comma-separated integer strings, because the procedure takes each
 * list as a single parameter. The second overload takes a list of physical statuses and an
 * optional agency id instead of one physical status. The constructor stores the injected services,
 * but the shown methods use only the connection.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
    {
        /// <summary>
        /// Dapper's QueryAsync runs on this connection, so the shown queries go straight to the
        /// database rather than through the repositories.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly IFranchiseLedgerService _franchiseLedger;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderAddress> _orderAddressRepository;
        private readonly ILocationService _locationService;
        private readonly IUserService _userService;
        private readonly IOrderTrackService _orderTrackService;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IRepository<Location> _locationRepository;

        /// <summary>
        /// Stores each dependency unchanged for use across the partial class; none is checked for
        /// null here.
        /// </summary>
        public DeployService(IDbConnection dbConnection, IRepository<Order> orderRepository,
            IRepository<OrderAddress> orderAddressRepository,
            ILocationService locationService, IUserService userService,
            IOrderTrackService orderTrackService,
            IRepository<Media> mediaRepository, IUnifiedMediaService unifiedMediaService,
            IRepository<Location> locationRepository, IFranchiseLedgerService franchiseLedger)
        {
            _franchiseLedger = franchiseLedger;
            _dbConnection = dbConnection;
            _orderRepository = orderRepository;
            _orderAddressRepository = orderAddressRepository;
            _locationService = locationService;
            _userService = userService;
            _orderTrackService = orderTrackService;
            _mediaRepository = mediaRepository;
            _unifiedMediaService = unifiedMediaService;
            _locationRepository = locationRepository;
        }

        /// <summary>
        /// Sends the single physical status and the address type as enum parameters next to the
        /// status CSV; Dapper passes enums by their underlying integer values.
        /// </summary>
        public async Task<List<DeployLocationItem>> GetDeployLocations(List<OrderStatus> statuses, OrderPhysicalStatus physicalStatus,
            AddressType addressType)
        {
            var locations = new List<DeployLocationItem>();
            var spName = "Deploy_GetLocation";
            try
            {
                // Casting each status to int before joining gives numbers rather than enum names,
                // so statuses with values 1 and 4 become "1,4".
                var statusCsv = string.Join(",", statuses.Select(e => ((int)e).ToString()));
                // ToList turns Dapper's result sequence into the List the method returns.
                locations = (await _dbConnection.QueryAsync<DeployLocationItem>(
                                                    spName,
                                                    new { Statuses = statusCsv, PhysicalStatus = physicalStatus, AddressType = addressType },
                                                    commandType: CommandType.StoredProcedure
                                                    )).ToList();
            }
            catch (Exception)
            { }
            return locations;
        }

        /// <summary>
        /// Calls the same procedure, but with the parameters named PhysicalStatuses and AgencyId; a
        /// null agencyId is sent as a database null.
        /// </summary>
        public async Task<List<DeployLocationItem>> GetDeployLocations(List<OrderStatus> statuses, List<OrderPhysicalStatus> physicalStatuses,
            AddressType addressType,
            int? agencyId)
        {
            var locations = new List<DeployLocationItem>();
            var spName = "Deploy_GetLocation";
            try
            {
                var statusCsv = string.Join(",", statuses.Select(e => ((int)e).ToString()));
                // Physical statuses are joined the same way as statuses, so values 0 and 2 become
                // "0,2".
                var physicalStatusCsv = string.Join(",", physicalStatuses.Select(e => ((int)e).ToString()));
                locations = (await _dbConnection.QueryAsync<DeployLocationItem>(
                                                    spName,
                                                    new { Statuses = statusCsv, PhysicalStatuses = physicalStatusCsv, AddressType = addressType, AgencyId = agencyId },
                                                    commandType: CommandType.StoredProcedure
                                                    )).ToList();
            }
            catch (Exception)
            { }
            return locations;
        }
    }
}

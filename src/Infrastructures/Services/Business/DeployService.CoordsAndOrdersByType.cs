/*
 * Fills in missing coordinates on order addresses and builds deploy-order searches, as two
 * independent operations of the DeployService partial class. The backfill loads the requested
 * addresses that lack coordinates and resolves ward or district names for them in two batched
 * lookups. It then geocodes each one and saves the hits, returning only the addresses it updated.
 * The search method turns the configuration for a deploy type into smart-table predicates, then
 * hands the request to the parameter-only GetDeployOrders overload.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
    {
        private async Task<System.Collections.Generic.List<AddressCoordItem>> BackfillAddressCoordsAsync(
            System.Collections.Generic.List<int> addressIds,
            int updatedBy, string updatedByUserName)
        {
            var result = new System.Collections.Generic.List<AddressCoordItem>();
            if (addressIds == null || !addressIds.Any()) return result;
            // Duplicates are removed first, then at most 30 ids are handled per call, so a list of
            // 45 distinct ids leaves the last 15 for a later call.
            var ids = addressIds.Distinct().Take(30).ToList();
            // Only addresses with a null Lat or Long, or with both at zero, are loaded. Requested
            // ids that already have coordinates produce no result entry.
            var addresses = await _orderAddressRepository.Query().Where(a => ids.Contains(a.Id) && (a.Lat == null || a.Long == null || (a.Lat == 0 && a.Long == 0))).ToListAsync();
            if (!addresses.Any()) return result;
            // Ward and district names are fetched in one batch each rather than per address.
            // District ids are collected only where WardId is 0, mirroring the branch that picks
            // the name below.
            var wardIds = addresses.Where(a => a.WardId > 0).Select(a => a.WardId).Distinct().ToList();
            var fullWards = wardIds.Any()
                ? await _locationService.GetFullAddress(wardIds, 3)
                : new System.Collections.Generic.List<FullAddressItem>();
            var districtIds = addresses.Where(a => a.WardId == 0 && a.DistrictId > 0).Select(a => a.DistrictId).Distinct().ToList();
            var fullDistricts = districtIds.Any()
                ? await _locationService.GetFullAddress(districtIds, 2)
                : new System.Collections.Generic.List<FullAddressItem>();
            foreach (var address in addresses)
            {
                // A failure on one address skips just that address. Addresses saved earlier in the
                // loop stay updated.
                try
                {
                    string admin = null;
                    if (address.WardId > 0) admin = fullWards.FirstOrDefault(x => x.Id == address.WardId)?.FullAddress;
                    else if (address.DistrictId > 0) admin = fullDistricts.FirstOrDefault(x => x.Id == address.DistrictId)?.FullAddress;
                    // An address with no resolvable administrative name is skipped and stays
                    // eligible for the next call.
                    if (string.IsNullOrWhiteSpace(admin)) continue;
                    // With Address1 "12 Main St" and admin "Ward A, District B", the geocoded text
                    // is "12 Main St, Ward A, District B". An empty street line geocodes the admin
                    // name alone.
                    var fullAddr = string.IsNullOrWhiteSpace(address.Address1) ? admin : $"{address.Address1}, {admin}";
                    var geo = await _locationService.GeocodeAddress(fullAddr);
                    // A result counts as a fix only on SUCCESS with a non-zero pair; (0,0) is
                    // treated as "no coordinates", matching the filter above, so writing it
                    // would leave the address selected again on the next call.
                    if (geo.Result != Result.SUCCESS || (geo.Latitude == 0 && geo.Longitude == 0)) continue;
                    address.Lat = geo.Latitude;
                    address.Long = geo.Longitude;
                    address.UpdatedBy = updatedBy;
                    address.UpdatedByUserName = updatedByUserName;
                    address.UpdatedTime = DateTimeHelper.CurrentTime();
                    await _orderAddressRepository.UpdateAsync(address);
                    result.Add(new AddressCoordItem { Id = address.Id, Lat = geo.Latitude, Long = geo.Longitude, CoordSource = 1 });
                }
                catch (Exception) { }
            }
            // Holds one entry per address actually saved, in the order the addresses were loaded.
            return result;
        }

        public async Task<SmartTableResult<OrderItem>> GetDeployOrders(Lada.Framework.Data.Enums.DeployType deployType, Lada.Framework.DTO.SmartTable.SmartTableParam param, int agencyId, System.Collections.Generic.List<int> agencyIds)
        {
            var config = Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy.DeployConfigFactory.Get(deployType);
            // These assignments overwrite any client-supplied values under the same keys, so the
            // deploy type's rules always win.
            param.Search.PredicateObject["OrderStatus"] = new JArray(config.ValidStatuses.Cast<int>());
            param.Search.PredicateObject["OrderPhysicalStatuses"] = new JArray(config.ValidPhysicalStatuses.Cast<int>());
            param.Search.PredicateObject["AddressType"] = new JValue((int)config.DisplayAddressType);
            param.Search.PredicateObject["DeployType"] = new JValue((int)deployType);
            // The caller's agency list filters either on the current agency or on the pickup
            // agency, never both.
            if (config.FilterByCurrentAgency)
            {
                param.Search.PredicateObject["CurrentAgencyIds"] = new JArray(agencyIds);
            }
            else
            {
                param.Search.PredicateObject["PickupAgencyIds"] = new JArray(agencyIds);
            }
            if (config.ExcludeSameAgencyDelivery)
                param.Search.PredicateObject["ExcludeDeliveryAgencyIds"] = new JArray(agencyId);
            if (config.RequireMatchingReturnAgency)
                param.Search.PredicateObject["ExpectReturnAgencyIds"] = new JArray(agencyIds);
            if (config.RequireMatchingDeliveryAgency)
                param.Search.PredicateObject["ExpectDeliveryAgencyIds"] = new JArray(agencyIds);
            // Delegates to the overload that runs the search from the filled-in parameters.
            return await GetDeployOrders(param);
        }
    }
}

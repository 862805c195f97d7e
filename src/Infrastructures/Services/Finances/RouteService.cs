/*
 * Handles create, read, update, delete and paged search for route records through one injected
 * repository, reporting failures in result objects rather than throwing. CreateOrUpdate maps the
 * model to an entity and hands it to the private Create or Update according to its Id. Update,
 * GetById and Delete each first load the stored row by Id. Search narrows the query by keyword and
 * creation-date range taken from a dynamic filter object, then always orders by DisplayOrder
 * before paging.
 */
using System;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public class RouteService : IRouteService
    {
        private readonly IRepository<Route> _routeRepository;
        public RouteService(IRepository<Route> routeRepository)
        {
            _routeRepository = routeRepository;
        }

        public async Task<SmartTableResult<RouteItem>> Search(SmartTableParam param)
        {
            var routes = _routeRepository.Query();

            if (param.Search.PredicateObject is { })
            {
                dynamic search = param.Search.PredicateObject;

                if (search.Keyword != null)
                {
                    // The keyword is trimmed and lowercased and compared against the lowercased
                    // name, so the match ignores case: "  North " becomes "north" and matches
                    // "Northern".
                    var keyword = ((string)search.Keyword).Trim().ToLower();

                    routes = routes.Where(x => x.Name.ToLower().Contains(keyword));
                }

                // Both bounds must be present; if only one is given, no date filter is applied.
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    var createdStart = (DateTimeOffset)search.CreatedStart;
                    var createdEnd = (DateTimeOffset)search.CreatedEnd;
                    var startParam = createdStart.StartOfDay();
                    var endParam = createdEnd.EndOfDay();

                    // Both ends are inclusive, after the bounds pass through StartOfDay and
                    // EndOfDay.
                    routes = routes.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }
            }

            // This replaces any sort the caller sent, so results are always ascending by
            // DisplayOrder.
            param.Sort = new Sort
            {
                Predicate = "DisplayOrder",
                Reverse = false
            };

            // Paging and mapping to RouteItem happen in ToSmartTableResultAsync, with ToItem
            // applied to each row.
            var result = await routes.ToSmartTableResultAsync(param, MappingExtensions.ToItem);

            return result;
        }

        public async Task<RouteResult> CreateOrUpdate(RouteModel model)
        {
            var entity = model.ToEntity();
            // Stamps the updater's id and user name from the model before the create-or-update
            // decision.
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            // An Id above zero is treated as an edit. Zero or a negative Id inserts a new row.
            if (entity.Id > 0)
            {
                var result = await Update(entity);
                return result;
            }
            else
            {
                var result = await Create(entity);
                return result;
            }
        }
        private async Task<RouteResult> Create(Route route)
        {
            var result = new RouteResult();
            try
            {
                await _routeRepository.InsertAsync(route);
                // The returned Id is whatever the entity holds once InsertAsync completes.
                result.Id = route.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
                // On failure the caller gets Id 0 and the full exception text as the message.
                result.Id = 0;
            }
            return result;
        }
        private async Task<RouteResult> Update(Route route)
        {
            var result = new RouteResult
            {
                Result = Result.Success,
            };
            // Loads the stored row so that only the five fields copied below change. Any other
            // stored values are kept.
            var routeForUpdate = await _routeRepository.Query().FirstOrDefaultAsync(c => c.Id == route.Id);
            if (routeForUpdate is null || route.Id <= 0)
            {
                result.Result = Result.NoDataFound;
                result.Message = "Không tìm thấy hồ sơ yêu cầu!";
                return result;
            }
            try
            {
                routeForUpdate.Name = route.Name;
                routeForUpdate.Description = route.Description;
                routeForUpdate.DisplayOrder = route.DisplayOrder;
                routeForUpdate.DistanceMax = route.DistanceMax;
                routeForUpdate.DistanceMin = route.DistanceMin;
                // Called without updater details, unlike the stamping in CreateOrUpdate.
                routeForUpdate = routeForUpdate.UpdateCommonInt();
                await _routeRepository.UpdateAsync(routeForUpdate);
                result.Id = routeForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
            }
            return result;
        }

        /// <summary>
        /// Returns an empty RouteModel rather than null for a non-positive or unknown Id, so
        /// callers must recognise the default model.
        /// </summary>
        public async Task<RouteModel> GetById(int routeId)
        {
            var result = new RouteModel();
            if (routeId <= 0)
            {
                return result;
            }
            var route = await _routeRepository.Query().FirstOrDefaultAsync(c => c.Id == routeId);
            if (route is null || route.Id <= 0)
            {
                return result;
            }
            result = route.ToModel();
            return result;
        }

        public async Task<BaseResult> Delete(int routeId)
        {
            var result = new BaseResult();
            if (routeId <= 0)
            {
                result.Result = Result.NoDataFound;
                result.Message = "Yêu cầu xóa tuyến không hợp lệ";
                return result;
            }

            var route = await _routeRepository.Query().FirstOrDefaultAsync(c => c.Id == routeId);
            if (route is null || route.Id <= 0)
            {
                result.Result = Result.NoDataFound;
                result.Message = "Không tìm thấy tuyến yêu cầu";
                return result;
            }
            try
            {
                // The entity is stamped before it is passed to DeleteAsync.
                route = route.UpdateCommonInt();
                var responseCode = await _routeRepository.DeleteAsync(route);
                // A non-positive value from DeleteAsync is reported as an exception with a fixed
                // retry message, even though nothing was thrown.
                if (responseCode <= 0)
                {
                    result.Result = Result.Exception;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                // Exceptions from stamping or deleting are caught here and returned as
                // Result.Exception with the full exception text.
                result.Message = ex.ToString();
            }
            return result;
        }
    }
}

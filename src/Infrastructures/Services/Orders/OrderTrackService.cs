/*
 * Saves order track records through one repository, either singly or as a batch. Each model is
 * turned into an entity and stamped with the updating user's id and name before the insert. An
 * exception thrown by the insert is caught and returned as an ERROR result with a generic message
 * rather than rethrown.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public class OrderTrackService : IOrderTrackService
    {
        private readonly IRepository<OrderTrack> _orderTrackRepository;

        public OrderTrackService(
            IRepository<OrderTrack> orderTrackRepository)
        {
            _orderTrackRepository = orderTrackRepository;
        }

        public async Task<OrderTrackResult> CreateAsync(OrderTrackModel model)
        {
            OrderTrackResult result = new OrderTrackResult();
            var entity = model.ToEntity();
            // UpdateCommonGuid's return value replaces the entity. This step and ToEntity run
            // outside the try, so a failure here reaches the caller as an exception.
            entity = entity.UpdateCommonGuid(model.UpdatedBy, model.UpdatedByUserName);

            try
            {
                await _orderTrackRepository.InsertAsync(entity);
                // The id is read only after the insert has returned without throwing.
                result.Id = entity.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.ERROR;
                result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                // On failure the caller gets Guid.Empty as the id, together with a generic
                // message.
                result.Id = Guid.Empty;
            }
            return result;
        }

        public async Task<BaseResult> CreateAsync(List<OrderTrackModel> models)
        {
            // On success no Id is set on this result.
            OrderTrackResult result = new OrderTrackResult();
            List<OrderTrack> orderTrackList = new List<OrderTrack>();
            // Every entity is built before the single batch insert. A null list throws here,
            // outside the try, while an empty list still reaches InsertAsync.
            foreach (var orderTrackModel in models)
            {
                OrderTrack orderTrack = orderTrackModel.ToEntity();
                orderTrackList.Add(orderTrack.UpdateCommonGuid(orderTrackModel.UpdatedBy, orderTrackModel.UpdatedByUserName));
            }
            try
            {
                await _orderTrackRepository.InsertAsync(orderTrackList);
            }
            catch (Exception ex)
            {
                result.Result = Result.ERROR;
                result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
            }
            return result;
        }
    }
}

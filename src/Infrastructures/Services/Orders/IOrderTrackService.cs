/*
 * Declares how order tracking records are created, one at a time or as a list.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public interface IOrderTrackService
    {
        Task<OrderTrackResult> CreateAsync(OrderTrackModel model);
        /// <summary>
        /// The list overload returns a plain BaseResult, not a per-track OrderTrackResult.
        /// </summary>
        Task<BaseResult> CreateAsync(List<OrderTrackModel> models);
    }
}

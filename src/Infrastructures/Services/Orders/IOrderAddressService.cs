using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Edits the sender and receiver addresses attached to an order.
    /// </summary>
    public interface IOrderAddressService
    {
        Task<UpdateOrderAddressModel> GetById(int id);

        /// <summary>
        /// Coordinates are changed separately through UpdateCoord, one address id at a time.
        /// </summary>
        Task<BaseResult> Update(UpdateOrderAddressModel model);

        /// <summary>
        /// Cập nhật tọa độ cho từng địa chỉ (ReceiverAddressId hoặc SenderAddressId).
        /// </summary>
        Task<BaseResult> UpdateCoord(UpdateOrderAddressCoordModel model);

        /// <summary>
        /// Phân giải link Google Maps in-app /share thành tọa độ + tên quán (cho ô "Lấy tọa độ Maps" ở tab Người nhận).
        /// </summary>
        Task<ResolveMapLinkResult> ResolveMapLink(string url);
    }
}

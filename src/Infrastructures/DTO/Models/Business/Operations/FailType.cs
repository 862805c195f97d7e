/*
 * Two kinds of operation failure, pickup and delivery, each with a display label in its
 * Description attribute.
 */
using System.ComponentModel;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations
{
    public enum FailType
    {
        [Description("Lấy hàng thất bại")]
        PickupFail = 1,
        /// <summary>
        /// The value is 8, not 2, so the numbers are not consecutive.
        /// </summary>
        [Description("Giao hàng thất bại")]
        DeliveryFail = 8,
    }
}

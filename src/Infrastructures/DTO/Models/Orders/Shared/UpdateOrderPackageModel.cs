/*
 * Carries a replacement package list for one order, together with who made the change.
 */
using DataAnnotationsExtensions;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared
{
    public class UpdateOrderPackageModel
    {
        public UpdateOrderPackageModel()
        {
            // Starts Packages empty so callers can add packages without a null check.
            Packages = new List<OrderPackageModel>();
        }

        /// <summary>
        /// Min(1) rejects the default 0, so an OrderId must be supplied.
        /// </summary>
        [Min(minValue: 1, ErrorMessage = "Mã đơn hàng không để trống")]
        public int OrderId { get; set; }
        public List<OrderPackageModel> Packages { get; set; }
        public int UpdatedBy { get; set; }
        public string UpdatedByUserName { get; set; } = "";
    }
}

/*
 * Holds an optional order and an optional list of keyed Error entries; both may be null.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    public class OrderResult : BaseResult
    {
        public OrderItem? Order { get; set; }
        public List<Error>? Errors { get; set; }
    }
}

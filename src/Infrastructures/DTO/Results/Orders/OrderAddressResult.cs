/*
 * Adds nothing to the framework BaseResult; only the type name differs.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    public class OrderAddressResult : BaseResult
    {
    }
}

/*
 * Declares an order model class that has no members of its own.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    public class OrderOpsModel
    {
    }
}

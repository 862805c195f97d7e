/*
 * Extends BaseResult with one Guid Id, which defaults to Guid.Empty.
 */
using System;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    public class OrderTrackResult : BaseResult
    {
        public Guid Id { get; set; }
    }
}

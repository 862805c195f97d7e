/*
 * Order record for operations screens that gathers the order code, the sale contact, route name,
 * operation and finance details, addresses, packages, media and the collected-amount settings in
 * one object.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations
{
    public class OpsOrderItem : BaseItem<int>
    {
        public string? Code { get; set; }
        public string? Note { get; set; }
        public int SaleId { get; set; }
        public string? SaleUserName { get; set; }
        public string? SalePhone { get; set; }
        public string? RouteName { get; set; }
        public OrderOpsItem? OrderOps { get; set; }
        public OrderFinItem? OrderFin { get; set; }
        /// <summary>
        /// Addresses and Packages have no initializer, unlike Medias, so they stay null until they
        /// are assigned.
        /// </summary>
        public List<OrderAddressItem> Addresses { get; set; }
        public List<OrderPackageItem> Packages { get; set; }
        public DateTimeOffset? PickupTime { get; set; }
        public DateTimeOffset? DeliveryDate { get; set; }
        public List<OrderMediaItem> Medias { get; set; } = new List<OrderMediaItem>();
        public bool RequiresCollectedAmount { get; set; }
        /// <summary>
        /// The suggested and maximum collected amounts are nullable and sit beside
        /// RequiresCollectedAmount, so either one can be left unset.
        /// </summary>
        public decimal? SuggestedCollectedAmount { get; set; }
        public decimal? MaxCollectedAmount { get; set; }
        public string? PickupCollectNote { get; set; }
    }
}

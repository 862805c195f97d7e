/*
 * Gathers one order for detail views: header fields, customer and sale, nested operations and
 * finance items, address, package, goods-attribute and media lists, and a time-track object.
 * Addresses, Packages and MediaItems start null while GoodsAttributes starts empty, so readers
 * must null-check the first three before iterating.
 */
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OrderItem : BaseItem<int>
    {
        public string? Code { get; set; }
        public string? PartnerCode { get; set; }

        /// <summary>
        /// Tên sản phẩm
        /// </summary>
        public string? ProductName { get; set; }
        public string? Note { get; set; }

        public int CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? CustomerUserName { get; set; }

        public int? SellerAgencyId { get; set; }
        public int SaleId { get; set; }
        public string? SaleUserName { get; set; }

        public string? RouteName { get; set; }
        /// <summary>
        /// OrderOps and OrderFin are nullable and stay null until the builder attaches them.
        /// </summary>
        public OrderOpsItem? OrderOps { get; set; }
        public OrderFinItem? OrderFin { get; set; }
        public List<OrderAddressItem>? Addresses { get; set; } = null;
        public List<OrderPackageItem>? Packages { get; set; } = null;
        public List<OrderGoodsAttributeItem> GoodsAttributes { get; set; } = new();
        public List<Medias.MediaItem> MediaItems { get; set; } = null;
        public int? GoodsCategoryId { get; set; }

        // timeTrack
        public OrderTimeTrack TimeTrack { get; set; }
    }
}

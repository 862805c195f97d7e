/*
 * Read model for warehouse inbound screens that carries an order's status, physical status,
 * weights, amounts and fee breakdown, together with its media, packages and addresses. The two
 * smaller records in the file hold one address or one package line, each linked back to its order
 * by OrderId. The status and address text properties are computed on every read and have no
 * setter, so they always follow the current values and are never filled from input.
 */
using System.Collections.Generic;
using System.Linq;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Warehouse
{
    public class InboundOrderItem
    {
        public int Id { get; set; }
        public string? Code { get; set; }
        public string? Note { get; set; }
        public OrderStatus Status { get; set; }
        /// <summary>
        /// Derived on each read from Status through EnumHelper.GetDescription, so changing Status
        /// changes this text as well.
        /// </summary>
        public string StatusStr => Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(Status);
        public OrderPhysicalStatus PhysicalStatus { get; set; }
        public string PhysicalStatusStr => Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(PhysicalStatus);
        public string? StatusContent { get; set; }
        /// <summary>
        /// Unlike Status, the direction is held as a plain string rather than an enum value.
        /// </summary>
        public string? OrderDirection { get; set; }
        public int PicId { get; set; }
        public string? PicUserName { get; set; }
        public string? PickupNote { get; set; }
        public string? DeliveryNote { get; set; }
        /// <summary>
        /// ChargeWeight is decimal while DeclaredWeightGram is a whole number of grams, so the two
        /// need converting before they can be compared.
        /// </summary>
        public decimal ChargeWeight { get; set; }
        public int DeclaredWeightGram { get; set; }
        public decimal CollectAmount { get; set; }
        public decimal CodIncludeFee { get; set; }
        public string? PayFeeType { get; set; }

        #region Phí dịch vụ
        /// <summary>Cước vận chuyển (chưa VAT, chưa COD fee)</summary>
        public decimal Fee { get; set; }

        /// <summary>Giảm giá</summary>
        public decimal Discount { get; set; }

        /// <summary>Phí thu hộ (do nhận COD)</summary>
        public decimal CodFee { get; set; }

        /// <summary>Tổng cước</summary>
        public decimal TotalFee { get; set; }

        /// <summary>Phí vùng lấy</summary>
        public decimal SourceFee { get; set; }

        /// <summary>Phí vùng đến</summary>
        public decimal DestFee { get; set; }

        /// <summary>Phí giao hoàn (trả hàng)</summary>
        public decimal ReturnFee { get; set; }

        /// <summary>Phí bảo hiểm</summary>
        public decimal InsuranceFee { get; set; }
        #endregion

        /// <summary>
        /// The three lists start empty rather than null, so an order with no media, packages or
        /// addresses enumerates as zero items.
        /// </summary>
        public List<MediaItem> MediaFiles { get; set; } = new List<MediaItem>();
        public int SaleId { get; set; }
        public string? SaleUserName { get; set; }
        public List<OrderPackageItem> OrderPackages { get; set; } = new List<OrderPackageItem>();
        public List<OrderAddressItem> OrderAddresses { get; set; } = new List<OrderAddressItem>();
    }

    /// <summary>
    /// One address of an order, with a display-ready address line built from its parts.
    /// </summary>
    public class OrderAddressItem
    {
        public int OrderId { get; set; }
        public string? Name { get; set; }
        public string? PhoneNumber1 { get; set; }
        public string? Address1 { get; set; }
        public string? CityName { get; set; }
        public string? DistrictName { get; set; }
        public string? WardName { get; set; }
        public AddressType AddressType { get; set; }
        public string AddressTypeStr => Lada.Framework.Infrastructures.Helpers.EnumHelper.GetDescription(AddressType);
        /// <summary>
        /// Joins the non-blank parts in the fixed order street, ward, district, city with ", "
        /// between them, skipping any that are null, empty or whitespace; for example Address1 "12
        /// A St", WardName null, DistrictName "D1" and CityName "HCM" give "12 A St, D1, HCM". When
        /// every part is blank the result is an empty string.
        /// </summary>
        public string FullAddress => string.Join(", ", new[] { Address1, WardName, DistrictName, CityName }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// One package line of an order: a name and a quantity, linked to the order by OrderId.
    /// </summary>
    public class OrderPackageItem
    {
        public int OrderId { get; set; }
        public string? Name { get; set; }
        public int Quantity { get; set; }
    }
}

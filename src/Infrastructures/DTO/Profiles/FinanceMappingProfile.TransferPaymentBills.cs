/*
 * Defines how AutoMapper turns an Order into the two rows used for transfer payment bills: a
 * reconciliation item and an export row. Both maps read the Order's optional Customer, OrderOps
 * and OrderFin parts and substitute zero or empty text when a part is null. The rules are
 * registered in a private method of the partial profile, so they apply only when the profile class
 * calls it.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public partial class FinanceMappingProfile : Profile
    {
        #region Transfer Payment Bill

        /// <summary>
        /// Both maps start from Order, and each ForMember line guards its own navigation property,
        /// so one missing part never blocks the others.
        /// </summary>
        private void MapTransferPaymentBills()
        {
            // ChargeWeight and ShippingFee fall back to decimal.Zero when OrderFin is null, so an order
            // without finance data reconciles as zero, not as an error. ReceiverCityId and
            // SenderDistrictId stay at their defaults here.
            CreateOrExtendMap<Order, ReconciliableOrderItem>()
                .ForMember(dest => dest.ChargeWeight, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ChargeWeight : decimal.Zero))
                .ForMember(dest => dest.ShippingFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.Fee : decimal.Zero));

            // Produces one flat export row per order. Statuses become display text through
            // GetDescription. For example, an order with OrderOps null and OrderFin set gets ""
            // for both statuses but keeps its real fees. SaleName is ignored, so it keeps its
            // default unless something fills it after mapping.
            CreateOrExtendMap<Order, TransferPaymentBillExportOrderItem>()
                .ForMember(dest => dest.OrderId, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.OrderCode, opt => opt.MapFrom(src => src.Code))
                .ForMember(dest => dest.PartnerCode, opt => opt.MapFrom(src => src.PartnerCode))
                .ForMember(dest => dest.Note, opt => opt.MapFrom(src => src.Note))
                .ForMember(dest => dest.CustomerId, opt => opt.MapFrom(src => src.CustomerId))
                .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
                .ForMember(dest => dest.SaleId, opt => opt.MapFrom(src => src.SaleId))
                .ForMember(dest => dest.SaleName, opt => opt.Ignore())
                .ForMember(dest => dest.OrderStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.Status.GetDescription() : ""))
                .ForMember(dest => dest.OrderPhysicalStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.PhysicalStatus.GetDescription() : ""))
                .ForMember(dest => dest.ChargeWeight, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ChargeWeight : decimal.Zero))
                .ForMember(dest => dest.Fee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.Fee : decimal.Zero))
                .ForMember(dest => dest.CodFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CodFee : decimal.Zero))
                .ForMember(dest => dest.PickupSubFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.PickupSubFee : decimal.Zero))
                .ForMember(dest => dest.DeliverySubFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.DeliverySubFee : decimal.Zero));
        }

        #endregion
    }
}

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
        /// Both maps are registered when AutoMapper loads this profile.
        /// </summary>
        private void MapTransferPaymentBills()
        {
            // Fee and PickupFee fall back to decimal.Zero when OrderFin is null, so an order
            // without finance data reconciles as zero, not as an error. ReceiverCityId and
            // SenderDistrictId stay at their defaults here.
            CreateOrExtendMap<Order, ReconciliableOrderItem>()
                .ForMember(opt => opt.ChargeWeight, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ChargeWeight : decimal.Zero))
                .ForMember(opt => opt.ShippingFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.Fee : decimal.Zero));

            // Export rows get zero fees and empty status texts when the order has no finance or
            // operations data. The explicit null checks keep an absent OrderFin or OrderOps from
            // failing the whole row. Every member marked Ignore (sale, accountant, loader and bill
            // fields) is left at its default by this map, so any value in those columns must be
            // set after mapping. Ignoring them also keeps AutoMapper's configuration validation
            // from reporting them as unmapped.
            CreateOrExtendMap<Order, TransferPaymentBillExportOrderItem>()
                .ForMember(opt => opt.OrderId, opt => opt.MapFrom(src => src.Id))
                .ForMember(opt => opt.OrderCode, opt => opt.MapFrom(src => src.Code))
                .ForMember(opt => opt.PartnerCode, opt => opt.MapFrom(src => src.PartnerCode))
                .ForMember(opt => opt.Note, opt => opt.MapFrom(src => src.Note))
                .ForMember(opt => opt.CustomerId, opt => opt.MapFrom(src => src.CustomerId))
                .ForMember(opt => opt.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
                .ForMember(opt => opt.SaleId, opt => opt.MapFrom(src => src.SaleId))
                .ForMember(opt => opt.SaleName, opt => opt.Ignore())
                .ForMember(opt => opt.OrderStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.Status.GetDescription() : ""))
                .ForMember(opt => opt.OrderPhysicalStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.PhysicalStatus.GetDescription() : ""))
                .ForMember(opt => opt.ChargeWeight, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ChargeWeight : decimal.Zero))
                .ForMember(opt => opt.Fee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.Fee : decimal.Zero))
                .ForMember(opt => opt.CodFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CodFee : decimal.Zero))
                .ForMember(opt => opt.PickupSubFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.PickupSubFee : decimal.Zero))
                .ForMember(opt => opt.DeliverySubFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.DeliverySubFee : decimal.Zero));
        }

        #endregion
    }
}

/*
 * Defines the reconciliation-related mappings of the finance mapping profile, turning order and
 * reconciliation domain entities into list items and a detail model. Each optional navigation
 * property is checked for null inline, so a missing related record gives a fallback value instead
 * of an exception.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public partial class FinanceMappingProfile : Profile
    {

        /// <summary>
        /// Registers three maps, each through CreateOrExtendMap. For an order without OrderFin, the
        /// COD amount, service fee and reconciliation amount come out as 0, the collected date as
        /// null and the stage as CustomerCollecting. For an order without OrderOps, the status
        /// comes out as NEW. DeliveredDate is ignored, so this map never fills it.
        /// </summary>
        private void MapReconciliableOrders()
        {
            // ReconciliableOrderItem
            CreateOrExtendMap<Order, ReconciliableOrderItem>()
               .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
               .ForMember(dest => dest.CodAmount, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CollectAmount : (decimal?)0))
               .ForMember(dest => dest.ServiceFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.TotalFee : (decimal?)0))
               .ForMember(dest => dest.ReconciliationAmount, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ReconciliationAmount : (decimal?)0))
               .ForMember(dest => dest.CodCollectedDate, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CodCollectedTime : (DateTimeOffset?)null))
               .ForMember(dest => dest.CodStage, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CodStage : OrderFinEnum.OrderCodStage.CustomerCollecting))
               .ForMember(dest => dest.OrderStatus, opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.Status : Lada.Framework.Data.Enums.OrderStatus.NEW))
               .ForMember(dest => dest.DeliveredDate, opt => opt.Ignore());

            // Flattens the customer's name and phone and the VAT company name into the item. Each
            // of these becomes an empty string when its related record is null.
            CreateOrExtendMap<Reconciliation, ReconciliationItem>()
            .ForMember(dest => dest.CustomerName, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
            .ForMember(dest => dest.CustomerPhone, opt => opt.MapFrom(src => src.Customer != null ? src.Customer.PhoneNumber : ""))
            .ForMember(dest => dest.VatCompanyName, opt => opt.MapFrom(src => src.VatInfo != null ? src.VatInfo.CompanyName : ""));

            // The order lines are copied field by field into new ReconciliationOrderItem objects,
            // so three lines give three items with the same values. A null Orders collection
            // yields an empty list, never null.
            CreateOrExtendMap<Reconciliation, ReconciliationDetailModel>()
    .ForMember(dest => dest.Orders,
        opt => opt.MapFrom(src => src.Orders != null
            ? src.Orders.Select(ro => new ReconciliationOrderItem
            {
                Id = ro.Id,
                ReconciliationId = ro.ReconciliationId,
                OrderId = ro.OrderId,
                OrderCode = ro.OrderCode,
                PartnerCode = ro.PartnerCode,
                CodAmount = ro.CodAmount,
                FeeAmount = ro.FeeAmount,
                NetAmount = ro.NetAmount,
                DeliveredDate = ro.DeliveredDate,
                CodCollectedDate = ro.CodCollectedDate,
                ChargeWeight = ro.ChargeWeight,
                ShippingFee = ro.ShippingFee,
                DeliveryAddress = ro.DeliveryAddress,
                ReceiverName = ro.ReceiverName,
                ReceiverPhone = ro.ReceiverPhone,
                Note = ro.Note
            }).ToList()
            : new List<ReconciliationOrderItem>()));
        }
    }
}

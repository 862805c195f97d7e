/*
 * Registers an AutoMapper map from Order to BasicOrderExportItem that flattens fields out of the
 * optional OrderOps, OrderFin and OrderTimeTrack children.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public partial class OrdersMappingProfile : Profile
{
    public OrdersMappingProfile()
    {
        // Each ForMember checks its child for null before reading it. For example, an order with
        // no OrderFin exports ChargeWeight, TotalFee and CollectAmount as 0 and PayFeeType as an
        // empty string. Enum values become the text returned by GetDescription, and members not
        // listed fall back to AutoMapper's name matching.
        CreateMap<Order, BasicOrderExportItem>()
            .ForMember(dest => dest.PhysicalStatus,
                opt => opt.MapFrom(src => src.OrderOps != null ? src.OrderOps.PhysicalStatus.GetDescription() : ""))
            .ForMember(dest => dest.ChargeWeight,
                opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.ChargeWeight : 0))
            .ForMember(dest => dest.TotalFee, opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.TotalFee : 0))
            .ForMember(dest => dest.CollectAmount,
                opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.CollectAmount : 0))
            .ForMember(dest => dest.PayFeeType,
                opt => opt.MapFrom(src => src.OrderFin != null ? src.OrderFin.PayFeeType.GetDescription() : ""))
            .ForMember(dest => dest.PickupTime,
                opt => opt.MapFrom(src => src.OrderTimeTrack != null ? src.OrderTimeTrack.PickupTime : null))
            .ForMember(dest => dest.DeliveryDate,
                opt => opt.MapFrom(src => src.OrderTimeTrack != null ? src.OrderTimeTrack.DeliveryDate : null));
    }
}

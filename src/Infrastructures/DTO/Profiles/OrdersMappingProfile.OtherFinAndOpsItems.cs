/*
 * Registers AutoMapper maps that turn order finance and operations records into item objects. Fee
 * stages become description titles, and an operations record takes finance, addresses, packages
 * and times from its linked order, with empty or null fallbacks.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Support;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public partial class OrdersMappingProfile : Profile
{
    /// <summary>
    /// Registering both maps in the constructor makes them available wherever this profile is
    /// loaded into an AutoMapper configuration.
    /// </summary>
    public OrdersMappingProfile()
    {
        // Only the two title members are set here; the other members are left to AutoMapper's
        // name-matching convention.
        CreateMap<OrderFin, OrderFinItem>()
            .ForMember(dest => dest.SourceFeeStageTitle, opt =>
                opt.MapFrom((OrderFin src) => src.SourceFeeStage.GetDescription())
            )
            .ForMember(dest => dest.DestFeeStageTitle, opt =>
                opt.MapFrom((OrderFin src) => src.DestFeeStage.GetDescription())
            )
            ;

        // Every member below reads through src.Order, so a missing order yields an empty
        // OrderFinItem or empty list instead of a null reference.
        CreateMap<OrderOps, OpsOrderItem>()
            .ForMember(dest => dest.OrderFin, opt =>
                opt.MapFrom(src =>
                    (src.Order != null) ? src.Order.OrderFin.ToItem() : new OrderFinItem()))

            .ForMember(dest => dest.Addresses, opt =>
                opt.MapFrom(src =>
                    (src.Order != null && src.Order.Addresses != null && src.Order.Addresses.Any())
                        ? src.Order.Addresses.Select(oa => oa.ToItem()).ToList()
                        : new List<OrderAddressItem>()
                )
            )
            .ForMember(dest => dest.Packages, opt =>
                opt.MapFrom(src =>
                    (src.Order != null && src.Order.Packages != null && src.Order.Packages.Any())
                        ? src.Order.Packages.Select(oa => oa.ToItem()).ToList()
                        : new List<OrderPackageItem>()
                )
            )
            .ForMember(dest => dest.PickupTime, opt =>
                opt.MapFrom(src => src.Order != null && src.Order.OrderTimeTrack != null ? src.Order.OrderTimeTrack.PickupTime : default(DateTimeOffset?)))
            .ForMember(dest => dest.DeliveryDate, opt =>
                opt.MapFrom(src => src.Order != null && src.Order.OrderTimeTrack != null ? src.Order.OrderTimeTrack.DeliveryDate : default(DateTimeOffset?)))
            ;
    }
}

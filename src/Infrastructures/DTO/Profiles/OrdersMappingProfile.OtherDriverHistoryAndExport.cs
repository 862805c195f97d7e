/*
 * Configures AutoMapper maps from order domain objects into driver app history items and basic
 * export items. The history map reaches from an ops record through its Order into addresses,
 * packages, finance and time tracking. When any link in that chain is null, it substitutes empty
 * lists, zero amounts or null times. The export map turns the ops status into text, or an empty
 * string when no ops record exists.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.ViewModels;
using Lada.Framework.Infrastructures.Helpers;


namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public partial class OrdersMappingProfile : Profile
    {
        /// <summary>
        /// Both maps are registered when the profile is constructed, so AutoMapper knows them once
        /// this profile is added to its configuration.
        /// </summary>
        public OrdersMappingProfile()
        {

            #region Driver app order history
            // Each member checks Order and the nested object separately, so one missing part does
            // not blank the others. For example, with Order present but OrderFin null,
            // ChargeableW, ActualTotalCost and CollectionAmount become 0 while Addresses still
            // map. Unlisted members follow AutoMapper's name matching.
            CreateMap<Lada.Framework.Data.Domains.Orders.OrderOps, DriverOrderHistoryItem>()
                .ForMember(d => d.Addresses,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.Addresses != null
                        ? src.Order.Addresses.Select(a => a.ToItem()).ToList()
                        : new List<OrderAddressItem>()))

                .ForMember(d => d.Packages,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.Packages != null
                        ? src.Order.Packages.Select(p => p.ToItem()).ToList()
                        : new List<OrderPackageItem>()))

                .ForMember(d => d.ChargeableW,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.OrderFin != null
                        ? src.Order.OrderFin.ChargeWeight
                        : 0))

                .ForMember(d => d.ActualTotalCost,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.OrderFin != null
                        ? src.Order.OrderFin.TotalFee
                        : 0))

                .ForMember(d => d.CollectionAmount,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.OrderFin != null
                        ? src.Order.OrderFin.CollectAmount
                        : 0))

                .ForMember(d => d.PickupDateTime,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.OrderTimeTrack != null
                        ? src.Order.OrderTimeTrack.PickupTime
                        : (DateTimeOffset?)null))

                .ForMember(d => d.DeliveryDateTime,
                    opt => opt.MapFrom(src => src.Order != null && src.Order.OrderTimeTrack != null
                        ? src.Order.OrderTimeTrack.DeliveryDate
                        : (DateTimeOffset?)null));
            #endregion
            #region Basic Order Export Item
            // Status uses GetDescription on the ops status rather than the raw enum value. Other
            // members map by name.
            CreateMap<Lada.Framework.Data.Domains.Orders.Order, BasicOrderExportItem>()
                 .ForMember(dest => dest.Status,
                     opt => opt.MapFrom(src =>
                         src.OrderOps != null ? src.OrderOps.Status.GetDescription() : string.Empty));
            #endregion
        }
    }
}

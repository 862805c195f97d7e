/*
 * Registers AutoMapper maps for order fail reasons: one from entity to item with a computed label,
 * and one in each direction between entity and model.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.OrderBusiness;
using Soldevel.BackEnd.Infrastructures.DTO.Models.OrderBusiness;
using Lada.Framework.Data.Domains.OrderBusiness;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// AutoMapper Profile cho nghiệp vụ đơn hàng
    /// </summary>
    public class OrderBusinessMappingProfile : Profile
    {
        public OrderBusinessMappingProfile()
        {
            // TypeName comes from Type cast to int: 1 gives "Lấy hàng", 2 gives "Giao hàng" and 3
            // gives "Cả hai", while any other value, such as 0, gives an empty string.
            CreateMap<OrderFailReason, OrderFailReasonItem>()
                .ForMember(dest => dest.TypeName, opt => opt.MapFrom(src =>
                    (int)src.Type == 1 ? "Lấy hàng" :
                    (int)src.Type == 2 ? "Giao hàng" :
                    (int)src.Type == 3 ? "Cả hai" : ""));
            // Both model maps have no ForMember rules, so they depend only on AutoMapper's
            // matching of property names.
            CreateMap<OrderFailReasonModel, OrderFailReason>();
            CreateMap<OrderFailReason, OrderFailReasonModel>();
        }
    }
}

/*
 * Registers AutoMapper maps for the Location, Menu, Route and EndPoints domain types. Each type
 * maps both ways with its edit model and one way to its list item type. The item maps turn enums
 * into their description text and times into "dd/MM/yyyy HH:mm" strings; members without a
 * ForMember rule are copied by matching names.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;
using Lada.Framework.Infrastructures.Helpers;
using System;
using System.Runtime.ConstrainedExecution;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public class CategoriesMappingProfile : Profile
    {
        public CategoriesMappingProfile()
        {
            #region Location
            CreateMap<Location, LocationModel>();
            // Type becomes its description text and LevelType its integer value. A null
            // UpdatedTime becomes "" instead of a formatted date. In both time formats, "/" is
            // replaced by the current culture's date separator.
            CreateMap<Location, LocationItem>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.Type.GetDescription()))
                .ForMember(dest => dest.LevelType, opt => opt.MapFrom(src => (int)src.LevelType))
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => string.Format("{0:dd/MM/yyyy HH:mm}", src.CreatedTime)))
                .ForMember(dest => dest.UpdatedTime, opt => opt.MapFrom(src => src.UpdatedTime.HasValue ? src.UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedByUserName))
                .ForMember(dest => dest.UpdatedBy, opt => opt.MapFrom(src => src.UpdatedByUserName)); ;
            CreateMap<Location, SugLocationItem>();
            // The reverse map copies by name only, so none of the item-side conversions are undone
            // here.
            CreateMap<LocationModel, Location>();
            #endregion

            #region Menu
            // AppType, Kind and Status show as description text. Null or empty AllowRoles becomes
            // "" so RemoveFirstLastComma is never called on it.
            CreateMap<Menu, MenuItem>()
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => string.Format("{0:dd/MM/yyyy HH:mm}", src.CreatedTime)))
                .ForMember(dest => dest.UpdatedTime, opt => opt.MapFrom(src => src.UpdatedTime.HasValue ? src.UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src => src.CreatedByUserName))
                .ForMember(dest => dest.UpdatedBy, opt => opt.MapFrom(src => src.UpdatedByUserName))
                .ForMember(dest => dest.AppName, opt => opt.MapFrom(src => src.AppType.GetDescription()))
                .ForMember(dest => dest.Kind, opt => opt.MapFrom(src => src.Kind.GetDescription()))
                .ForMember(dest => dest.AllowRoles, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.AllowRoles) ? "" : src.AllowRoles.RemoveFirstLastComma()))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()));
            // Tree items take their members by matching names, with no text conversions.
            CreateMap<Menu, MenuTreeItem>();
            CreateMap<MenuModel, Menu>();
            // The edit model gets the same AllowRoles treatment as the list item. The map from
            // MenuModel to Menu copies AllowRoles back unchanged.
            CreateMap<Menu, MenuModel>().ForMember(dest => dest.AllowRoles, opt => opt.MapFrom(src => string.IsNullOrEmpty(src.AllowRoles) ? "" : src.AllowRoles.RemoveFirstLastComma()));
            #endregion

            #region Route
            CreateMap<Route, RouteModel>();
            // RouteItem keeps the times as dates (BaseItem), so they are copied as they are.
            CreateMap<Route, RouteItem>();
            CreateMap<RouteModel, Route>();
            #endregion

            #region EndPoints
            CreateMap<EndPoints, EndPointsModel>();
            // The formatted times go to separate Display members, so CreatedTime and UpdatedTime
            // are still copied by name as well.
            CreateMap<EndPoints, EndPointsItem>()
              .ForMember(dest => dest.CreatedTimeDisplay, opt => opt.MapFrom(src => string.Format("{0:dd/MM/yyyy HH:mm}", src.CreatedTime)))
              .ForMember(dest => dest.UpdatedTimeDisplay, opt => opt.MapFrom(src => src.UpdatedTime.HasValue ? src.UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));
            CreateMap<EndPointsModel, EndPoints>();
            #endregion
        }
    }
}

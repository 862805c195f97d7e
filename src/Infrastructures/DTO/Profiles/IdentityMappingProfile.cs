/*
 * Configures AutoMapper conversions from the identity entities User and Role into list items and
 * edit models. The constructor registers every map, and AutoMapper applies them once the profile
 * is added to its configuration. The StaffItem and StaffModel maps flatten related permission,
 * lockout, manager and preference data into plain values, and supply defaults when those related
 * objects are null.
 */
using System;
using AutoMapper;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Itentity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public class IdentityMappingProfile : Profile
    {
        public IdentityMappingProfile()
        {
            // No member rules are given, so AutoMapper copies only members whose names match.
            CreateMap<User, UserOptionItem>();
            // Times become day/month/year strings on a 24-hour clock. A permission that is null or
            // has Id 0 or less is treated as none: Id 0, with empty name and description. IsLocked
            // is true only when lockout is enabled and its end lies after the current local time,
            // so a past end reads as unlocked. A missing UserPreference gives 0 for every money
            // field.
            CreateMap<User, StaffItem>()
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => src.CreatedTime.ToString("dd/MM/yyyy HH:mm")))
                .ForMember(dest => dest.UpdatedTime, opt => opt.MapFrom(src => src.UpdatedTime.ToString("dd/MM/yyyy HH:mm")))
                .ForMember(dest => dest.PermissionId, opt => opt.MapFrom(src => src.Permission != null && src.Permission.Id > 0 ? src.Permission.Id : 0))
                .ForMember(dest => dest.PermissionName, opt => opt.MapFrom(src => src.Permission != null && src.Permission.Id > 0 ? src.Permission.Name : ""))
                .ForMember(dest => dest.PermissionDescription, opt => opt.MapFrom(src => src.Permission != null && src.Permission.Id > 0 ? src.Permission.Description : ""))
                .ForMember(dest => dest.UserType, opt => opt.MapFrom(src => EnumHelper.GetDescription(src.UserType)))
                .ForMember(dest => dest.IsLocked, opt => opt.MapFrom(src => src.LockoutEnabled && src.LockoutEnd.HasValue && src.LockoutEnd.Value > DateTimeOffset.Now))
                .ForMember(dest => dest.SalaryAdvance, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.SalaryAdvance : 0))
                .ForMember(dest => dest.ResponsibilityDepositLimit, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ResponsibilityDepositLimit : 0))
                .ForMember(dest => dest.ResponsibilityDepositPaid, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ResponsibilityDepositPaid : 0))
                .ForMember(dest => dest.ResponsibilityDepositMonthly, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ResponsibilityDepositMonthly : 0));

            // ManagerId falls back to null rather than 0, and the manager's name and username are
            // null when the preference or the manager is absent. DataAccessScope is cast from its
            // enum to int, with 0 when there is no preference.
            CreateMap<User, StaffModel>()
                .ForMember(dest => dest.ManagerId, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ManagerId : (int?)null))
                .ForMember(dest => dest.ManagerName, opt => opt.MapFrom(src => src.UserPreference != null && src.UserPreference.Manager != null ? src.UserPreference.Manager.FullName : null))
                .ForMember(dest => dest.ManagerUserName, opt => opt.MapFrom(src => src.UserPreference != null && src.UserPreference.Manager != null ? src.UserPreference.Manager.UserName : null))
                .ForMember(dest => dest.DataAccessScope, opt => opt.MapFrom(src => src.UserPreference != null ? (int)src.UserPreference.DataAccessScope : 0))
                .ForMember(dest => dest.SalaryAdvance, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.SalaryAdvance : 0))
                .ForMember(dest => dest.ResponsibilityDepositLimit, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ResponsibilityDepositLimit : 0))
                .ForMember(dest => dest.ResponsibilityDepositPaid, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ResponsibilityDepositPaid : 0))
                .ForMember(dest => dest.ResponsibilityDepositMonthly, opt => opt.MapFrom(src => src.UserPreference != null ? src.UserPreference.ResponsibilityDepositMonthly : 0));

            // The role maps rely only on matching member names.
            CreateMap<Role, RoleItem>();
            CreateMap<Role, RoleModel>();
        }
    }
}

/*
 * Registers AutoMapper conversions between the CRM domain entities and two kinds of DTO: editable
 * models, which mostly map both ways, and read-only items for lists and detail views. Item maps
 * flatten the related Customer into plain name and phone text, so a missing Customer shows as an
 * empty string. They also turn nullable timestamps into fixed-format text and replace null strings
 * with empty ones. Members not named in a ForMember call are filled by AutoMapper's usual matching
 * of property names.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public class CrmMappingProfile : Profile
    {
        /// <summary>
        /// Every map is declared in this constructor. None of them does anything until the profile
        /// is added to an AutoMapper configuration.
        /// </summary>
        public CrmMappingProfile()
        {

            #region Vat Info
            // The VAT list row keeps only the owning customer's full name. A record whose Customer
            // was not loaded gets an empty name.
            CreateMap<VatInfo, VatInfoItem>()
                .ForMember(dest => dest.CustomerName, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""));

            // Maps both ways by name, so a form model can be filled from an entity and written
            // back.
            CreateMap<VatInfoModel, VatInfo>();
            CreateMap<VatInfo, VatInfoModel>();
            #endregion

            #region Agency
            // The Agency types live in the Categories namespaces, which this file does not import,
            // so they are written with qualified names.
            CreateMap<Lada.Framework.Data.Domains.Categories.Agency, DTO.Models.Categories.AgencyModel>();
            CreateMap<DTO.Models.Categories.AgencyModel, Lada.Framework.Data.Domains.Categories.Agency>();
            CreateMap<Lada.Framework.Data.Domains.Categories.Agency, DTO.Items.Categories.AgencyItem>();
            #endregion

            #region Customer
            CreateMap<Customer, CustomerModel>();
            // A customer without a login account (UserId 0 on the form) keeps no account key.
            CreateMap<CustomerModel, Customer>()
                .ForMember(dest => dest.UserId, opt => opt.MapFrom(src => src.UserId > 0 ? src.UserId : (int?)null));

            // CreatedTime and CreatedTimeDisplay get the same text, and so do UpdatedTime and
            // UpdatedTimeDisplay. The text is two-digit day and month, four-digit year, then
            // 24-hour hour and minute. With no format provider, the '/' in the pattern becomes the
            // current culture's date separator. An unset time gives an empty string.
            CreateMap<Customer, CustomerItem>()
                .ForMember(dest => dest.CreatedTime, opt =>
                    opt.MapFrom(src => src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.UpdatedTime, opt =>
                    opt.MapFrom(src => src.UpdatedTime.HasValue ? src.UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.CreatedTimeDisplay, opt =>
                    opt.MapFrom(src => src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.UpdatedTimeDisplay, opt =>
                    opt.MapFrom(src => src.UpdatedTime.HasValue ? src.UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));
            // The suggestion item has no custom members and is filled purely by matching names.
            CreateMap<Customer, CustomerSugItem>();

            #endregion

            #region CustomerAddress
            // The address entity, model and item are mapped by name only.
            CreateMap<CustomerAddress, CustomerAddressModel>();
            CreateMap<CustomerAddressModel, CustomerAddress>();
            CreateMap<CustomerAddress, CustomerAddressItem>();
            #endregion

            #region CustomerBankAccount
            CreateMap<CustomerBankAccount, CustomerBankAccountModel>();
            CreateMap<CustomerBankAccountModel, CustomerBankAccount>();
            // As with VAT info, a bank account with no loaded Customer shows an empty customer
            // name.
            CreateMap<CustomerBankAccount, CustomerBankAccountItem>()
                .ForMember(dest => dest.CustomerName, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""));
            #endregion

            #region CallLog
            // The call log model maps both ways by name, with no null handling; that applies only
            // to the item map below.
            CreateMap<CallLog, CallLogModel>();
            CreateMap<CallLogModel, CallLog>();

            // Each text member of the item is coalesced to an empty string, so the list never
            // carries nulls for these fields. IsMissedCall is true only when FinalDN exactly
            // equals the given literal, compared case-sensitively; a null FinalDN gives false.
            // LeadStatusStr is whatever EnumHelper.GetDescription returns for LeadStatus after it
            // is cast to Enum. Both timestamps use the same text format and empty-string rule as
            // the customer item.
            CreateMap<CallLog, CallLogItem>()
                .ForMember(dest => dest.HistoryID, opt => opt.MapFrom(src => src.HistoryID ?? string.Empty))
                .ForMember(dest => dest.CallID, opt => opt.MapFrom(src => src.CallID ?? string.Empty))
                .ForMember(dest => dest.Duration, opt => opt.MapFrom(src => src.Duration ?? string.Empty))
                .ForMember(dest => dest.ReasonTerminated, opt => opt.MapFrom(src => src.ReasonTerminated ?? string.Empty))
                .ForMember(dest => dest.FromNo, opt => opt.MapFrom(src => src.FromNo ?? string.Empty))
                .ForMember(dest => dest.ToNo, opt => opt.MapFrom(src => src.ToNo ?? string.Empty))
                .ForMember(dest => dest.DialNo, opt => opt.MapFrom(src => src.DialNo ?? string.Empty))
                .ForMember(dest => dest.FinalNumber, opt => opt.MapFrom(src => src.FinalNumber ?? string.Empty))
                .ForMember(dest => dest.BillName, opt => opt.MapFrom(src => src.BillName ?? string.Empty))
                .ForMember(dest => dest.FromType, opt => opt.MapFrom(src => src.FromType ?? string.Empty))
                .ForMember(dest => dest.ToType, opt => opt.MapFrom(src => src.ToType ?? string.Empty))
                .ForMember(dest => dest.FromDispName, opt => opt.MapFrom(src => src.FromDispName ?? string.Empty))
                .ForMember(dest => dest.ToDispName, opt => opt.MapFrom(src => src.ToDispName ?? string.Empty))
                .ForMember(dest => dest.FinalDN, opt => opt.MapFrom(src => src.FinalDN ?? string.Empty))
                .ForMember(dest => dest.FinalDispName, opt => opt.MapFrom(src => src.FinalDispName ?? string.Empty))
                .ForMember(dest => dest.IsMissedCall, opt => opt.MapFrom(src => src.FinalDN == "GRP0000"))
                .ForMember(dest => dest.CallType, opt => opt.MapFrom(src => src.CallType ?? string.Empty))
                .ForMember(dest => dest.StatusContent, opt => opt.MapFrom(src => src.StatusContent ?? string.Empty))
                .ForMember(dest => dest.CreatedByUserName, opt => opt.MapFrom(src => src.CreatedByUserName ?? string.Empty))
                .ForMember(dest => dest.UpdatedByUserName, opt => opt.MapFrom(src => src.UpdatedByUserName ?? string.Empty))
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src => src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.UpdatedTime, opt => opt.MapFrom(src => src.UpdatedTime.HasValue ? src.UpdatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""))
                .ForMember(dest => dest.LeadStatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.LeadStatus)));
            
            #endregion

            #region Lead
            // Form input for a lead flows only into the entity here. Reading a lead produces
            // either the list item or the status-only model.
            CreateMap<LeadModel, Lead>();
            CreateMap<Lead, LeadItem>();

            CreateMap<Lead, LeadStatusModel>();
            #endregion

            #region CustomerComplaint
            // Complaint list rows show the customer's name and phone number, each empty when
            // Customer is null.
            CreateMap<CustomerComplaint, CustomerComplaintItem>()
                .ForMember(dest => dest.CustomerName, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
                .ForMember(dest => dest.CustomerPhone, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.PhoneNumber : ""));

            // The detail view reduces the image entities to their URLs, sorted by Id so the order
            // does not depend on load order. A null Images collection becomes an empty list, so
            // callers always receive a list.
            CreateMap<CustomerComplaint, CustomerComplaintDetailItem>()
                .ForMember(dest => dest.CustomerName, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
                .ForMember(dest => dest.CustomerPhone, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.PhoneNumber : ""))
                .ForMember(dest => dest.Images, opt =>
                    opt.MapFrom(src => src.Images != null
                        ? src.Images.OrderBy(i => i.Id).Select(i => i.Url).ToList()
                        : new List<string>()));
            #endregion

            #region ManagerChangeRequest
            // Manager change requests follow the same customer flattening as complaints: name and
            // phone, empty when Customer is null.
            CreateMap<CustomerManagerChangeRequest, ManagerChangeRequestItem>()
                .ForMember(dest => dest.CustomerName, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.FullName : ""))
                .ForMember(dest => dest.CustomerPhone, opt =>
                    opt.MapFrom(src => src.Customer != null ? src.Customer.PhoneNumber : ""));
            #endregion
        }
    }
}

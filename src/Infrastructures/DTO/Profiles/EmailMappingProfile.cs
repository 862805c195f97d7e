/*
 * Declares the AutoMapper rules for email accounts and logs: list items get readable enum text and
 * presence flags instead of credentials, and the detail model leaves Password and SecretKey
 * unmapped.
 */
using AutoMapper;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Email;
using Lada.Framework.Data.Domains.Email;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// The rules take effect only once this profile is added to an AutoMapper configuration.
/// </summary>
public class EmailMappingProfile : Profile
{
    /// <summary>
    /// HasPassword and HasSecretKey are false for both null and "", true for any other value;
    /// EmailAccountName is ignored, so it keeps its default unless set after mapping.
    /// </summary>
    public EmailMappingProfile()
    {
        // List model: ProviderType → string + HasPassword
        CreateMap<EmailAccount, EmailAccountItem>()
            .ForMember(d => d.ProviderTypeDisplay, o => o.MapFrom(s => EnumHelper.GetDescription(s.ProviderType)))
            .ForMember(d => d.HasPassword, o => o.MapFrom(s => !string.IsNullOrEmpty(s.Password)))
            .ForMember(d => d.HasSecretKey, o => o.MapFrom(s => !string.IsNullOrEmpty(s.SecretKey)));
        
        // Detail: Password nunca se expone, SecretKey tampoco
        CreateMap<EmailAccount, Soldevel.BackEnd.Infrastructures.DTO.Models.Email.EmailAccountModel>()
            .ForMember(d => d.Password, o => o.Ignore())
            .ForMember(d => d.SecretKey, o => o.Ignore());
        
        // Email Log mappings
        CreateMap<EmailLog, EmailLogItem>()
            .ForMember(d => d.StatusDisplay, o => o.MapFrom(s => EnumHelper.GetDescription(s.Status)))
            .ForMember(d => d.PurposeDisplay, o => o.MapFrom(s => EnumHelper.GetDescription(s.Purpose)))
            .ForMember(d => d.EmailAccountName, o => o.Ignore());
    }
}

/*
 * Extension wrappers that send EmailAccount and EmailLog through MapTo; these type pairs are the
 * ones configured in EmailMappingProfile.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Email;
using Lada.Framework.Data.Domains.Email;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Email;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class EmailMappingExtensions
{
    // DB → DTO (List/Page)
    public static EmailAccountItem ToItem(this EmailAccount entity) => entity.MapTo<EmailAccount, EmailAccountItem>();
    
    /// <summary>
    /// The item carries enum display text, and its account name is left unfilled by the mapping.
    /// </summary>
    public static EmailLogItem ToItem(this EmailLog entity) => entity.MapTo<EmailLog, EmailLogItem>();
    
    public static EmailAccountModel ToModel(this EmailAccount entity) => entity.MapTo<EmailAccount, EmailAccountModel>();
}

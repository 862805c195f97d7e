/*
 * Extension methods that map CRM and agency domain entities to list items and edit models, and
 * models back to entities. Each one forwards to the static method of the same name on
 * Profiles.CrmMappingExtensions. Callers write entity.ToItem() or model.ToEntity() against this
 * partial class, and the mapping rules sit in the profile class. The calls name the profile class
 * outright, because an extension-style call on entity would bind back to this same method, since
 * this class's namespace is searched before the imported Profiles namespace.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region CRM
        #region Agency
        /// <summary>
        /// The Agency entity sits in the Categories namespace, yet its mappings go through the CRM
        /// profile, so changes to them belong there.
        /// </summary>
        public static Models.Categories.AgencyModel ToModel(this Lada.Framework.Data.Domains.Categories.Agency entity)
        {
            return Profiles.CrmMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.AgencyItem ToItem(this Lada.Framework.Data.Domains.Categories.Agency entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.Agency ToEntity(this Models.Categories.AgencyModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }

        /// <summary>
        /// List overload: the whole list is handed over in one call rather than mapped item by item
        /// here.
        /// </summary>
        public static List<Items.Categories.AgencyItem> ToItem(this List<Lada.Framework.Data.Domains.Categories.Agency> entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }
        #endregion
        #region Customer
        public static Models.Crm.CustomerModel ToModel(this Lada.Framework.Data.Domains.Crm.Customer entity)
        {
            return Profiles.CrmMappingExtensions.ToModel(entity);
        }

        public static Items.Crm.CustomerItem ToItem(this Lada.Framework.Data.Domains.Crm.Customer entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }

        /// <summary>
        /// ToSugItem is a separate projection from ToItem and returns CustomerSugItem.
        /// </summary>
        public static Items.Crm.CustomerSugItem ToSugItem(this Lada.Framework.Data.Domains.Crm.Customer entity)
        {
            return Profiles.CrmMappingExtensions.ToSugItem(entity);
        }

        public static Lada.Framework.Data.Domains.Crm.Customer ToEntity(this Models.Crm.CustomerModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }
        #endregion
        #region CustomerAddress
        public static Models.Crm.CustomerAddressModel ToModel(this Lada.Framework.Data.Domains.Crm.CustomerAddress entity)
        {
            return Profiles.CrmMappingExtensions.ToModel(entity);
        }

        public static Items.Crm.CustomerAddressItem ToItem(this Lada.Framework.Data.Domains.Crm.CustomerAddress entity)
        {
            return Profiles.CrmMappingExtensions.ToItem(entity);
        }
        public static Lada.Framework.Data.Domains.Crm.CustomerAddress ToEntity(this Models.Crm.CustomerAddressModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }
        #endregion
        #region Lead
        public static Lada.Framework.Data.Domains.Crm.Lead ToEntity(this Models.Crm.LeadModel model)
        {
            return Profiles.CrmMappingExtensions.ToEntity(model);
        }
        public static Items.Crm.LeadItem ToItem(this Lada.Framework.Data.Domains.Crm.Lead model)
        {
            return Profiles.CrmMappingExtensions.ToItem(model);
        }

        /// <summary>
        /// Lead's only entity-to-model mapping here yields LeadStatusModel, not the LeadModel that
        /// ToEntity takes.
        /// </summary>
        public static Models.Crm.LeadStatusModel ToStatusModel(this Lada.Framework.Data.Domains.Crm.Lead model)
        {
            return Profiles.CrmMappingExtensions.ToStatusModel(model);
        }
        #endregion
        #endregion CRM
    }
}

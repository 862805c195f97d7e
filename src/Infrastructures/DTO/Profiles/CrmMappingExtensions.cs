/*
 * Converts CRM and agency objects between three shapes: domain entities, Model DTOs, and Item DTOs
 * for lists, plus a few special views such as suggestion, status and detail items. Every method is
 * a one-line extension that passes its source and target types to the generic MapTo helper, so the
 * field rules come from the map for that type pair, not from this class. The method name gives the
 * direction: ToEntity goes from a DTO into the domain, while ToModel, ToItem and the other To
 * methods go from the domain out.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Lada.Framework.Data.Domains.Crm;
using AutoMapper;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// Holds no state, and no method depends on another, so they can be called in any order; each one
/// only fixes which type pair MapTo converts.
/// </summary>
public static class CrmMappingExtensions
{
    /// <summary>
    /// ToItem is overloaded across many receiver types, and the compiler picks the overload from
    /// the static type of the receiver, so a variable typed as a base class will not reach this
    /// one.
    /// </summary>
    public static VatInfoItem ToItem(this VatInfo entity) => entity.MapTo<VatInfo, VatInfoItem>();
    // Model <--> Domain
    public static VatInfo ToEntity(this VatInfoModel model) => model.MapTo<VatInfoModel, VatInfo>();
    // DB → DTO (List/Page)
    public static VatInfoModel ToModel(this VatInfo entity) => entity.MapTo<VatInfo, VatInfoModel>();
    /// <summary>
    /// The Agency types live in Categories namespaces that are not imported at the top, so they are
    /// written out in full here.
    /// </summary>
    public static Soldevel.BackEnd.Infrastructures.DTO.Models.Categories.AgencyModel ToModel(this Lada.Framework.Data.Domains.Categories.Agency entity) => entity.MapTo<Lada.Framework.Data.Domains.Categories.Agency, Soldevel.BackEnd.Infrastructures.DTO.Models.Categories.AgencyModel>();
    public static Soldevel.BackEnd.Infrastructures.DTO.Items.Categories.AgencyItem ToItem(this Lada.Framework.Data.Domains.Categories.Agency entity) => entity.MapTo<Lada.Framework.Data.Domains.Categories.Agency, Soldevel.BackEnd.Infrastructures.DTO.Items.Categories.AgencyItem>();
    public static Lada.Framework.Data.Domains.Categories.Agency ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Categories.AgencyModel model) => model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Categories.AgencyModel, Lada.Framework.Data.Domains.Categories.Agency>();
    /// <summary>
    /// Maps the whole list type in one call; only a List&lt;Agency&gt; receiver binds here, so an
    /// array or IEnumerable of Agency does not, and a single Agency goes to the ToItem above
    /// instead.
    /// </summary>
    public static List<Soldevel.BackEnd.Infrastructures.DTO.Items.Categories.AgencyItem> ToItem(this List<Lada.Framework.Data.Domains.Categories.Agency> entity) => entity.MapTo<List<Lada.Framework.Data.Domains.Categories.Agency>, List<Soldevel.BackEnd.Infrastructures.DTO.Items.Categories.AgencyItem>>();

    /// <summary>
    /// Customer has three outbound shapes, Model, Item and SugItem, and the method name is what
    /// selects among them.
    /// </summary>
    public static Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerModel ToModel(this Lada.Framework.Data.Domains.Crm.Customer entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.Customer, Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerModel>();
    public static Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.CustomerItem ToItem(this Lada.Framework.Data.Domains.Crm.Customer entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.Customer, Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.CustomerItem>();
    /// <summary>
    /// A separate name is needed because a second ToItem on Customer would have the same parameter
    /// list, and C# overloads cannot differ only by return type.
    /// </summary>
    public static Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.CustomerSugItem ToSugItem(this Lada.Framework.Data.Domains.Crm.Customer entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.Customer, Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.CustomerSugItem>();


    /// <summary>
    /// Reverse direction: builds a domain Customer from the DTO so edits flow back through the same
    /// MapTo helper.
    /// </summary>
    public static Lada.Framework.Data.Domains.Crm.Customer ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerModel model) => model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerModel, Lada.Framework.Data.Domains.Crm.Customer>();

    // Address
    public static Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerAddressModel ToModel(this Lada.Framework.Data.Domains.Crm.CustomerAddress entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerAddress, Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerAddressModel>();
    public static Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.CustomerAddressItem ToItem(this Lada.Framework.Data.Domains.Crm.CustomerAddress entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerAddress, Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.CustomerAddressItem>();
    /// <summary>
    /// Model-to-entity counterpart of the CustomerAddress ToModel and ToItem above.
    /// </summary>
    public static Lada.Framework.Data.Domains.Crm.CustomerAddress ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerAddressModel model) => model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.CustomerAddressModel, Lada.Framework.Data.Domains.Crm.CustomerAddress>();

    public static Lada.Framework.Data.Domains.Crm.Lead ToEntity(this Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.LeadModel model) => model.MapTo<Soldevel.BackEnd.Infrastructures.DTO.Models.Crm.LeadModel, Lada.Framework.Data.Domains.Crm.Lead>();
    /// <summary>
    /// The receiver is a Lead entity despite the parameter name model; this is the outbound
    /// direction, paired with ToEntity just above.
    /// </summary>
    public static Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.LeadItem ToItem(this Lada.Framework.Data.Domains.Crm.Lead model) => model.MapTo<Lada.Framework.Data.Domains.Crm.Lead, Soldevel.BackEnd.Infrastructures.DTO.Items.Crm.LeadItem>();

    // --- CustomerBankAccount <--> Model ---
    public static Lada.Framework.Data.Domains.Crm.CustomerBankAccount ToEntity(this CustomerBankAccountModel model) => model.MapTo<CustomerBankAccountModel, Lada.Framework.Data.Domains.Crm.CustomerBankAccount>();

    // --- DB → DTO ---
    public static CustomerBankAccountItem ToItem(this Lada.Framework.Data.Domains.Crm.CustomerBankAccount entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerBankAccount, CustomerBankAccountItem>();
    /// <summary>
    /// Together with ToEntity and ToItem above, this gives CustomerBankAccount a full round trip:
    /// entity to Model, Model back to entity, and entity to Item.
    /// </summary>
    public static CustomerBankAccountModel ToModel(this Lada.Framework.Data.Domains.Crm.CustomerBankAccount entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerBankAccount, CustomerBankAccountModel>();

    // --- Entity <--> Model ---
    public static CallLogModel ToModel(this Lada.Framework.Data.Domains.Crm.CallLog entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CallLog, CallLogModel>();
    // --- Entity <--> Item ---
    public static CallLogItem ToItem(this Lada.Framework.Data.Domains.Crm.CallLog entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CallLog, CallLogItem>();
    // --- Model <--> Entity ---
    public static Lada.Framework.Data.Domains.Crm.CallLog ToEntity(this CallLogModel model) => model.MapTo<CallLogModel, Lada.Framework.Data.Domains.Crm.CallLog>();

    //--- Lead ---//
    public static LeadStatusModel ToStatusModel(this Lada.Framework.Data.Domains.Crm.Lead model) => model.MapTo<Lada.Framework.Data.Domains.Crm.Lead, LeadStatusModel>();

    public static CustomerComplaintItem ToItem(this Lada.Framework.Data.Domains.Crm.CustomerComplaint entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerComplaint, CustomerComplaintItem>();
    /// <summary>
    /// Same receiver as the ToItem just above, so the detail view needs its own method name to be
    /// selectable.
    /// </summary>
    public static CustomerComplaintDetailItem ToDetailItem(this Lada.Framework.Data.Domains.Crm.CustomerComplaint entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerComplaint, CustomerComplaintDetailItem>();
    /// <summary>
    /// Another ToItem overload, told apart from the others only by its CustomerManagerChangeRequest
    /// receiver.
    /// </summary>
    public static ManagerChangeRequestItem ToItem(this Lada.Framework.Data.Domains.Crm.CustomerManagerChangeRequest entity) => entity.MapTo<Lada.Framework.Data.Domains.Crm.CustomerManagerChangeRequest, ManagerChangeRequestItem>();
}

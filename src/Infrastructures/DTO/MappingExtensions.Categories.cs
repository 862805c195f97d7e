/*
 * Extension methods for location, menu, route and endpoint mappings, each a one-line forward to
 * the same-named static method on Profiles.CategoriesMappingExtensions. Every group offers entity
 * to model, entity to list item and model to entity. Locations add ToSugItem and menus add
 * ToTreeItem. The profile class is named outright because an extension-style call would resolve to
 * this class first and call itself. Which overload runs is fixed at compile time by the static
 * type of the receiver.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Categories
        #region Location
        public static Models.Categories.LocationModel ToModel(this Lada.Framework.Data.Domains.Categories.Location entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.LocationItem ToItem(this Lada.Framework.Data.Domains.Categories.Location entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }

        /// <summary>
        /// Returns SugLocationItem, a separate shape from LocationItem.
        /// </summary>
        public static Items.Categories.SugLocationItem ToSugItem(this Lada.Framework.Data.Domains.Categories.Location entity)
        {
            return Profiles.CategoriesMappingExtensions.ToSugItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.Location ToEntity(this Models.Categories.LocationModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }
        #endregion

        #region Menu
        public static Models.Categories.MenuModel ToModel(this Lada.Framework.Data.Domains.Categories.Menu entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.MenuItem ToItem(this Lada.Framework.Data.Domains.Categories.Menu entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }
        /// <summary>
        /// Returns MenuTreeItem, a separate shape from the flat MenuItem.
        /// </summary>
        public static Items.Categories.MenuTreeItem ToTreeItem(this Lada.Framework.Data.Domains.Categories.Menu entity)
        {
            return Profiles.CategoriesMappingExtensions.ToTreeItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.Menu ToEntity(this Models.Categories.MenuModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }
        #endregion

        #region Route
        /// <summary>
        /// The Route entity sits under Finance.Quotations and its DTOs under Finances, yet it is
        /// mapped through the categories profile, so route mapping changes go there.
        /// </summary>
        public static Models.Finances.RouteModel ToModel(this Lada.Framework.Data.Domains.Finance.Quotations.Route entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Finances.RouteItem ToItem(this Lada.Framework.Data.Domains.Finance.Quotations.Route entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Finance.Quotations.Route ToEntity(this Models.Finances.RouteModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }
        #endregion


        #region EndPoints

        /// <summary>
        /// EndPoints keeps its plural name across the entity, model and item types.
        /// </summary>
        public static Models.Categories.EndPointsModel ToModel(this Lada.Framework.Data.Domains.Categories.EndPoints entity)
        {
            return Profiles.CategoriesMappingExtensions.ToModel(entity);
        }

        public static Items.Categories.EndPointsItem ToItem(this Lada.Framework.Data.Domains.Categories.EndPoints entity)
        {
            return Profiles.CategoriesMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Categories.EndPoints ToEntity(this Models.Categories.EndPointsModel model)
        {
            return Profiles.CategoriesMappingExtensions.ToEntity(model);
        }


        #endregion
        #endregion
    }
}

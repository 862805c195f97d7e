/*
 * Converts domain entities for locations, menus, quotation routes and endpoints into model and
 * item shapes, and converts models back into entities. Each method is a one-line extension that
 * passes both source and target types to the generic MapTo, so which fields are copied is decided
 * by MapTo, not here.
 */
using Lada.Framework.Data.Domains.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public static class CategoriesMappingExtensions
{
    public static LocationModel ToModel(this Location entity)
    {
        return entity.MapTo<Location, LocationModel>();
    }

    public static LocationItem ToItem(this Location entity)
    {
        return entity.MapTo<Location, LocationItem>();
    }

    public static SugLocationItem ToSugItem(this Location entity)
    {
        return entity.MapTo<Location, SugLocationItem>();
    }

    /// <summary>
    /// Only the model shapes convert back to entities; items, suggestion items and tree items are
    /// output-only in this class.
    /// </summary>
    public static Location ToEntity(this LocationModel model)
    {
        return model.MapTo<LocationModel, Location>();
    }

    public static MenuModel ToModel(this Menu entity)
    {
        return entity.MapTo<Menu, MenuModel>();
    }

    public static MenuItem ToItem(this Menu entity)
    {
        return entity.MapTo<Menu, MenuItem>();
    }

    public static MenuTreeItem ToTreeItem(this Menu entity)
    {
        return entity.MapTo<Menu, MenuTreeItem>();
    }

    public static Menu ToEntity(this MenuModel model)
    {
        return model.MapTo<MenuModel, Menu>();
    }

    /// <summary>
    /// Route is written fully qualified because its namespace is not imported, while
    /// Models.Finances and Items.Finances resolve relative to the enclosing
    /// Soldevel.BackEnd.Infrastructures.DTO namespace.
    /// </summary>
    public static Models.Finances.RouteModel ToModel(this Lada.Framework.Data.Domains.Finance.Quotations.Route entity)
    {
        return entity.MapTo<Lada.Framework.Data.Domains.Finance.Quotations.Route, Models.Finances.RouteModel>();
    }

    public static Items.Finances.RouteItem ToItem(this Lada.Framework.Data.Domains.Finance.Quotations.Route entity)
    {
        return entity.MapTo<Lada.Framework.Data.Domains.Finance.Quotations.Route, Items.Finances.RouteItem>();
    }

    public static Lada.Framework.Data.Domains.Finance.Quotations.Route ToEntity(this Models.Finances.RouteModel model)
    {
        return model.MapTo<Models.Finances.RouteModel, Lada.Framework.Data.Domains.Finance.Quotations.Route>();
    }

    /// <summary>
    /// EndPoints follows the same model, item and entity pattern, with no tree or suggestion form.
    /// </summary>
    public static EndPointsModel ToModel(this EndPoints entity)
    {
        return entity.MapTo<EndPoints, EndPointsModel>();
    }

    public static EndPointsItem ToItem(this EndPoints entity)
    {
        return entity.MapTo<EndPoints, EndPointsItem>();
    }

    public static EndPoints ToEntity(this EndPointsModel model)
    {
        return model.MapTo<EndPointsModel, EndPoints>();
    }
}

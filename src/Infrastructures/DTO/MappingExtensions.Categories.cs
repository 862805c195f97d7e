namespace Soldevel.BackEnd.Infrastructures.DTO
{
    /// <summary>
    /// The categories and agency wrappers of MappingExtensions, apart from the other domains' so
    /// that the category services compile without waiting on every part. The agency ones map
    /// directly, as the CRM shortcuts they stand for do.
    /// </summary>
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
        #region Agency
        public static Models.Categories.AgencyModel ToModel(this Lada.Framework.Data.Domains.Categories.Agency entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Categories.Agency, Models.Categories.AgencyModel>();
        }

        public static Items.Categories.AgencyItem ToItem(this Lada.Framework.Data.Domains.Categories.Agency entity)
        {
            return entity.MapTo<Lada.Framework.Data.Domains.Categories.Agency, Items.Categories.AgencyItem>();
        }

        public static Lada.Framework.Data.Domains.Categories.Agency ToEntity(this Models.Categories.AgencyModel model)
        {
            return model.MapTo<Models.Categories.AgencyModel, Lada.Framework.Data.Domains.Categories.Agency>();
        }

        public static List<Items.Categories.AgencyItem> ToItem(this List<Lada.Framework.Data.Domains.Categories.Agency> entity)
        {
            return entity.MapTo<List<Lada.Framework.Data.Domains.Categories.Agency>, List<Items.Categories.AgencyItem>>();
        }
        #endregion
    }
}

/*
 * Extension methods for CMS categories, tags, URL records, posts, products and topics. They map
 * entities to list items and edit models, and models back to entities. Most forward to
 * Profiles.CmsMappingExtensions by explicit class name, which keeps each call from resolving back
 * to this same extension method. ToPost, ToProduct and ToTopic are different: they go through the
 * generic MapTo with identical source and target types. Because Models.Cms is imported,
 * CategoryModel, PostModel and the other model types appear without qualification.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO
{
    public static partial class MappingExtensions
    {
        #region Cms

        #region Category

        public static CategoryModel ToModel(this Lada.Framework.Data.Domains.Cms.Category entity)
        {
            return Profiles.CmsMappingExtensions.ToModel(entity);
        }

        public static Items.Cms.CategoryItem ToItem(this Lada.Framework.Data.Domains.Cms.Category entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }
        /// <summary>
        /// Returns CategoryTreeItem, a separate shape from the flat CategoryItem.
        /// </summary>
        public static Items.Cms.CategoryTreeItem ToTreeItem(this Lada.Framework.Data.Domains.Cms.Category entity)
        {
            return Profiles.CmsMappingExtensions.ToTreeItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Category ToEntity(this CategoryModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        /// <summary>
        /// Maps a category to PostCategoryModel, a different model from the CategoryModel that
        /// ToModel returns.
        /// </summary>
        public static PostCategoryModel ToPostCategoryModel(this Lada.Framework.Data.Domains.Cms.Category model)
        {
            return Profiles.CmsMappingExtensions.ToPostCategoryModel(model);
        }
        #endregion

        #region Tag

        /// <summary>
        /// Tags map here to list items and, below, to either PostTagModel or ProductTagModel, so
        /// one tag entity serves both posts and products.
        /// </summary>
        public static Items.Cms.TagItem ToItem(this Lada.Framework.Data.Domains.Cms.Tag entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static PostTagModel ToPostTagModel(this Lada.Framework.Data.Domains.Cms.Tag model)
        {
            return Profiles.CmsMappingExtensions.ToPostTagModel(model);
        }

        public static ProductTagModel ToProductTagModel(this Lada.Framework.Data.Domains.Cms.Tag entity)
        {
            return Profiles.CmsMappingExtensions.ToProductTagModel(entity);
        }

        /// <summary>
        /// This overload and the next differ only in parameter type; the compiler picks one from
        /// the static type of model.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Tag ToEntity(this Models.Cms.PostTagModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static Lada.Framework.Data.Domains.Cms.Tag ToEntity(this Models.Cms.ProductTagModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }
        #endregion

        #region URLRecord

        public static UrlRecordModel ToModel(this Lada.Framework.Data.Domains.Cms.UrlRecord entity)
        {
            return Profiles.CmsMappingExtensions.ToModel(entity);
        }

        public static Items.Cms.UrlRecordItem ToItem(this Lada.Framework.Data.Domains.Cms.UrlRecord entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.UrlRecord ToEntity(this UrlRecordModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }
        #endregion

        #region Post

        public static Items.Cms.PostItem ToItem(this Lada.Framework.Data.Domains.Cms.Post entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Post ToEntity(this Models.Cms.PostModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static PostModel ToModel(this Lada.Framework.Data.Domains.Cms.Post model)
        {
            return Profiles.CmsMappingExtensions.ToModel(model);
        }

        #endregion

        #region Post

        /// <summary>
        /// Copies one Post onto another existing Post through the same-type map, so dest is changed
        /// in place. Which members are copied depends on the Post-to-Post map in the profile.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Post ToPost(this Lada.Framework.Data.Domains.Cms.Post source, Lada.Framework.Data.Domains.Cms.Post dest)
        {
            // Both type arguments are spelled out, so the Post-to-Post map is the one chosen.
            return source.MapTo<Lada.Framework.Data.Domains.Cms.Post, Lada.Framework.Data.Domains.Cms.Post>(dest);
        }

        #endregion

        #region Product

        public static Items.Cms.ProductItem ToItem(this Lada.Framework.Data.Domains.Cms.Product entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Product ToEntity(this Models.Cms.ProductModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static ProductModel ToModel(this Lada.Framework.Data.Domains.Cms.Product model)
        {
            return Profiles.CmsMappingExtensions.ToModel(model);
        }

        #endregion

        #region Product

        /// <summary>
        /// In-place Product-to-Product copy onto dest, with the same rule as the Post copy.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Product ToProduct(this Lada.Framework.Data.Domains.Cms.Product source, Lada.Framework.Data.Domains.Cms.Product dest)
        {
            // source is the receiver and dest is the argument; swapping them at a call site would
            // write into the source entity.
            return source.MapTo<Lada.Framework.Data.Domains.Cms.Product, Lada.Framework.Data.Domains.Cms.Product>(dest);
        }

        #endregion

        #region Topic

        public static Items.Cms.TopicItem ToItem(this Lada.Framework.Data.Domains.Cms.Topic entity)
        {
            return Profiles.CmsMappingExtensions.ToItem(entity);
        }

        public static Lada.Framework.Data.Domains.Cms.Topic ToEntity(this Models.Cms.TopicModel model)
        {
            return Profiles.CmsMappingExtensions.ToEntity(model);
        }

        public static TopicModel ToModel(this Lada.Framework.Data.Domains.Cms.Topic model)
        {
            return Profiles.CmsMappingExtensions.ToModel(model);
        }

        #endregion

        #region Topic

        /// <summary>
        /// In-place Topic-to-Topic copy onto dest, with the same rule as the Post copy.
        /// </summary>
        public static Lada.Framework.Data.Domains.Cms.Topic ToTopic(this Lada.Framework.Data.Domains.Cms.Topic source, Lada.Framework.Data.Domains.Cms.Topic dest)
        {
            // Same receiver and argument order as the product copy: the receiver is read and dest
            // is written.
            return source.MapTo<Lada.Framework.Data.Domains.Cms.Topic, Lada.Framework.Data.Domains.Cms.Topic>(dest);
        }

        #endregion
        #endregion
    }
}

/*
 * Registers AutoMapper maps between the CMS domain entities and their DTO items and models. Maps
 * to items prepare entities for listing: they add a slug taken from the linked URL record, audit
 * times as text and status text. Maps to models, and the maps back to entities, carry edit data;
 * some of them turn join rows into id and name pairs or leave out members that the mapping should
 * not fill. Any member not configured here is matched by name.
 */
using System.Linq;
using AutoMapper;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    public class CmsMappingProfile: Profile
    {
        public CmsMappingProfile()
        {
            // The slug falls back to an empty string only when no UrlRecord is attached. Unlike
            // the post, product and topic items, a record with Id 0 still gives its slug.
            CreateMap<Category, CategoryItem>()
                .ForMember(dest => dest.Slug, opt => opt.MapFrom(src =>
                    src.UrlRecord != null ? src.UrlRecord.Slug : ""));

            // The tree item has no custom rules, so only members whose names match are copied.
            CreateMap<Category, CategoryTreeItem>();

            CreateMap<CategoryModel, Category>();
            CreateMap<Category, CategoryModel>();
            CreateMap<Category, PostCategoryModel>();

            // Tag
            CreateMap<Tag, TagItem>()
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                    src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));
            // The tag maps in both directions have no custom rules, so they copy only members
            // whose names match.
            CreateMap<PostTagModel, Tag>();
            CreateMap<Tag, PostTagModel>();
            CreateMap<Tag, ProductTagModel>();
            CreateMap<ProductTagModel, Tag>();
            
            // EntityName picks which nullable foreign key gives the id, using an exact,
            // case-sensitive match. For example, EntityName "Tag" with TagId 7 gives EntityIdInt 7
            // and EntityIdLong 7. An unknown name, or a matching key that is null, gives 0. The
            // long version widens each key after the null fallback.
            CreateMap<UrlRecord, UrlRecordItem>()
                .ForMember(dest => dest.EntityIdInt, opt => opt.MapFrom(src =>
                    src.EntityName == "Post" ? src.PostId ?? 0 :
                    src.EntityName == "Category" ? src.CategoryId ?? 0 :
                    src.EntityName == "Tag" ? src.TagId ?? 0 :
                    src.EntityName == "Product" ? src.ProductId ?? 0 :
                    src.EntityName == "JobPost" ? src.JobPostId ?? 0 :
                    src.EntityName == "Topic" ? src.TopicId ?? 0 :
                    0))
                .ForMember(dest => dest.EntityIdLong, opt => opt.MapFrom(src =>
                    src.EntityName == "Post" ? (long)(src.PostId ?? 0) :
                    src.EntityName == "Category" ? (long)(src.CategoryId ?? 0) :
                    src.EntityName == "Tag" ? (long)(src.TagId ?? 0) :
                    src.EntityName == "Product" ? (long)(src.ProductId ?? 0) :
                    src.EntityName == "JobPost" ? (long)(src.JobPostId ?? 0) :
                    src.EntityName == "Topic" ? (long)(src.TopicId ?? 0) :
                    0));
            
            CreateMap<UrlRecord, UrlRecordModel>();
            CreateMap<UrlRecordModel, UrlRecord>();

            // The slug also needs UrlRecord.Id above 0, so an attached record with Id 0 gives "".
            // CreatedTime uses the "dd/MM/yyyy HH:mm" pattern, in which "/" and ":" are the
            // current culture's separators, and a missing time gives "". StatusStr holds whatever
            // GetDescription returns for Status.
            CreateMap<Post, PostItem>()
                .ForMember(dest => dest.Slug, opt => opt.MapFrom(src =>
                    src.UrlRecord != null && src.UrlRecord.Id > 0 ? src.UrlRecord.Slug : ""))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src =>
                    src.CreatedByUserName))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src =>
                    src.Status.GetDescription()))
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                    src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));
            // Each PostCategories and PostTags join row becomes an id and name pair, with the name
            // read from the row's Category or Tag navigation property.
            CreateMap<Post, PostModel>()
                .ForMember(dest => dest.PostCategoryModels, opt =>
                    opt.MapFrom(src => src.PostCategories.Select(pt => new PostCategoryModel()
                    {
                        Id = pt.CategoryId,
                        Name = pt.Category.Name
                    }).ToList()))
                .ForMember(dest => dest.Tags, opt => opt.MapFrom(src =>
                  src.PostTags.Select(pt => new PostTagModel()
                  {
                      Id = pt.TagId,
                      Name = pt.Tag.Name
                  }).ToList()))
                .ForMember(dest => dest.UrlRecordId, opt => opt.MapFrom(src =>
                    src.UrlRecord.Id));
            // This reverse map has no custom rules, so no rule here rebuilds the PostCategories or
            // PostTags join rows from the model's lists.
            CreateMap<PostModel, Post>();
            CreateMap<Product, ProductItem>()
                .ForMember(dest => dest.Slug, opt => opt.MapFrom(src =>
                    src.UrlRecord != null && src.UrlRecord.Id > 0 ? src.UrlRecord.Slug : ""))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src =>
                    src.CreatedByUserName))
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                    src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));
            // Blocks leaves out rows with IsDeleted set and sorts the rest by SortOrder, and a
            // null Title becomes an empty string. For example, blocks with SortOrder 2, 1 and 3,
            // where the third is deleted, give two models in the order 1, 2.
            CreateMap<Product, ProductModel>()
                .ForMember(dest => dest.ProductCategoryModels, opt =>
                    opt.MapFrom(src => src.ProductCategories.Select(pt => new ProductCategoryModel()
                    {
                        Id = pt.CategoryId,
                        Name = pt.Category.Name
                    }).ToList()))
                .ForMember(dest => dest.Tags, opt => opt.MapFrom(src =>
                    src.ProductTags.Select(pt => new ProductTagModel()
                    {
                        Id = pt.TagId,
                        Name = pt.Tag.Name
                    }).ToList()))
                .ForMember(dest => dest.Blocks, opt => opt.MapFrom(src =>
                    src.ProductBlocks
                        .Where(b => !b.IsDeleted)
                        .OrderBy(b => b.SortOrder)
                        .Select(b => new ProductBlockModel()
                        {
                            Id = b.Id,
                            BlockType = b.BlockType,
                            Title = b.Title ?? string.Empty,
                            Payload = b.Payload,
                            SortOrder = b.SortOrder
                        }).ToList()));
            // Like the post map, this map copies only members whose names match, so the category,
            // tag and block lists built above are not turned back into entity collections.
            CreateMap<ProductModel, Product>();

            // Topic
            CreateMap<Topic, TopicItem>()
                .ForMember(dest => dest.Slug, opt => opt.MapFrom(src =>
                    src.UrlRecord != null && src.UrlRecord.Id > 0 ? src.UrlRecord.Slug : ""))
                .ForMember(dest => dest.CreatedBy, opt => opt.MapFrom(src =>
                    src.CreatedByUserName))
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                    src.CreatedTime.HasValue ? src.CreatedTime.Value.ToString("dd/MM/yyyy HH:mm") : ""));
            // Blocks, HasUnpublishedChanges and DraftVersion are ignored, so they keep their
            // default values after mapping.
            CreateMap<Topic, TopicModel>()
                .ForMember(dest => dest.Blocks, opt => opt.Ignore())
                .ForMember(dest => dest.HasUnpublishedChanges, opt => opt.Ignore())
                .ForMember(dest => dest.DraftVersion, opt => opt.Ignore());
            // Publishing fields and TopicBlocks are ignored, so mapping a model onto an existing
            // Topic leaves those members as they were.
            CreateMap<TopicModel, Topic>()
                .ForMember(dest => dest.PublishedAt, opt => opt.Ignore())
                .ForMember(dest => dest.PublishedByUserName, opt => opt.Ignore())
                .ForMember(dest => dest.PublishedBy, opt => opt.Ignore())
                .ForMember(dest => dest.PublishedBlocksJson, opt => opt.Ignore())
                .ForMember(dest => dest.TopicBlocks, opt => opt.Ignore());

            // ScriptConfig: the model carries the audit times as DateTime.
            CreateMap<ScriptConfig, ScriptConfigModel>()
                .ForMember(dest => dest.CreatedTime, opt => opt.MapFrom(src =>
                    src.CreatedTime.HasValue ? src.CreatedTime.Value.DateTime : (DateTime?)null))
                .ForMember(dest => dest.UpdatedTime, opt => opt.MapFrom(src =>
                    src.UpdatedTime.HasValue ? src.UpdatedTime.Value.DateTime : (DateTime?)null));
            // The item map has no custom rules, so it copies only members whose names match.
            CreateMap<ScriptConfig, ScriptConfigItem>();
            // The reverse map has no custom rules, so the audit times are matched only by name.
            CreateMap<ScriptConfigModel, ScriptConfig>();
        }
    }
}

/*
 * Declares AutoMapper maps between the models, entities and items for goods category configs,
 * their attributes and the attribute options, then exposes one-line extension methods that call
 * MapTo with a fixed source and destination pair. Navigation properties and child collections are
 * ignored on most maps, so each level of the config, attribute and option tree is converted on its
 * own. A caller that needs the children filled must map them separately with the matching
 * extension method.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

public class GoodsCategoryMappingProfile : Profile
{
    public GoodsCategoryMappingProfile()
    {
        // Attributes and Category are left at their defaults on the resulting entity, so a model's
        // nested data never becomes tracked child or parent objects through this map.
        CreateMap<GoodsCategoryConfigModel, GoodsCategoryConfig>()
              .ForMember(dest => dest.Attributes, opt => opt.Ignore())
              .ForMember(dest => dest.Category, opt => opt.Ignore());

        CreateMap<GoodsCategoryConfig, GoodsCategoryConfigModel>()
              .ForMember(dest => dest.Attributes, opt => opt.Ignore());

        // CategoryName is an empty string when Category is null. AttributeCount skips soft-deleted
        // attributes: three attributes with one marked IsDeleted give 2, and a null collection
        // gives 0. Both values depend on the navigations having been loaded.
        CreateMap<GoodsCategoryConfig, GoodsCategoryConfigItem>()
            .ForMember(dest => dest.CategoryName, opt => opt.MapFrom(src => src.Category != null ? src.Category.Name : ""))
            .ForMember(dest => dest.AttributeCount, opt => opt.MapFrom(src => src.Attributes != null ? src.Attributes.Count(a => !a.IsDeleted) : 0))
            .ForMember(dest => dest.Attributes, opt => opt.Ignore());

        // Options and the back-reference to Config are not set from the model, which keeps
        // attribute saves from replacing the option list or the parent config.
        CreateMap<GoodsCategoryAttributeModel, GoodsCategoryAttribute>()
            .ForMember(dest => dest.Options, opt => opt.Ignore())
            .ForMember(dest => dest.Config, opt => opt.Ignore());

        CreateMap<GoodsCategoryAttribute, GoodsCategoryAttributeModel>()
            .ForMember(dest => dest.Options, opt => opt.Ignore());

        // The item's Options list is not filled here and stays at its default. Each option can be
        // converted with the option-to-item map below.
        CreateMap<GoodsCategoryAttribute, GoodsCategoryAttributeItem>()
            .ForMember(dest => dest.Options, opt => opt.Ignore());

        CreateMap<GoodsAttributeOptionModel, GoodsAttributeOption>()
              .ForMember(dest => dest.Attribute, opt => opt.Ignore());

        // With no ignored members, every property whose name matches on both sides is copied by
        // convention.
        CreateMap<GoodsAttributeOption, GoodsAttributeOptionModel>();
        CreateMap<GoodsAttributeOption, GoodsAttributeOptionItem>();
    }
}

/// <summary>
/// Each method returns a new destination object and never updates an existing instance.
/// </summary>
public static class GoodsCategoryMappingExtensions
{
    // Config -> Item
    public static GoodsCategoryConfigItem ToItem(this GoodsCategoryConfig entity)
        => entity.MapTo<GoodsCategoryConfig, GoodsCategoryConfigItem>();

    // Config -> Model
    public static GoodsCategoryConfigModel ToModel(this GoodsCategoryConfig entity)
        => entity.MapTo<GoodsCategoryConfig, GoodsCategoryConfigModel>();

    // Model -> Entity
    public static GoodsCategoryConfig ToEntity(this GoodsCategoryConfigModel model)
        => model.MapTo<GoodsCategoryConfigModel, GoodsCategoryConfig>();

    // Attribute -> Item
    public static GoodsCategoryAttributeItem ToItem(this GoodsCategoryAttribute entity)
        => entity.MapTo<GoodsCategoryAttribute, GoodsCategoryAttributeItem>();

    // Attribute -> Model
    public static GoodsCategoryAttributeModel ToModel(this GoodsCategoryAttribute entity)
        => entity.MapTo<GoodsCategoryAttribute, GoodsCategoryAttributeModel>();

    // Model -> Entity
    public static GoodsCategoryAttribute ToEntity(this GoodsCategoryAttributeModel model)
        => model.MapTo<GoodsCategoryAttributeModel, GoodsCategoryAttribute>();

    // AttributeOption -> Item
    public static GoodsAttributeOptionItem ToItem(this GoodsAttributeOption entity)
        => entity.MapTo<GoodsAttributeOption, GoodsAttributeOptionItem>();

    // AttributeOption -> Model
    public static GoodsAttributeOptionModel ToModel(this GoodsAttributeOption entity)
        => entity.MapTo<GoodsAttributeOption, GoodsAttributeOptionModel>();

    // Model -> Entity
    public static GoodsAttributeOption ToEntity(this GoodsAttributeOptionModel model)
        => model.MapTo<GoodsAttributeOptionModel, GoodsAttributeOption>();
}

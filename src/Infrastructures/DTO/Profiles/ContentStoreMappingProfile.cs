/*
 * Defines AutoMapper conversions from content-store entities (articles, images, style bases,
 * frames, references, authors and topics) into the list items and detail model. Members not named
 * in a map are filled by AutoMapper's same-name convention. The explicit rules add text forms of
 * enum fields through GetDescription, flatten related entities into single fields, and decode
 * stored JSON. These rules take effect once AutoMapper loads the profile, after which IMapper.Map
 * calls between these type pairs use them.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// Inheriting Profile lets AutoMapper find these maps when it scans for profiles. Every map here is
/// one-way, so mapping a DTO back to an entity would need its own CreateMap.
/// </summary>
public class ContentStoreMappingProfile : Profile
{
    /// <summary>
    /// Topic, Author, Checker and Article are checked for null, so a missing related entity gives
    /// null text or 0 instead of throwing. ImageCount counts only images whose IsDeleted is false,
    /// so three images with one deleted give 2, and a null collection gives 0. Ignored members such
    /// as Brief, Faq, Images and ArticleCount are not set by these maps and keep whatever the
    /// destination already holds. The cast to ContentArticleStatus? gives the conditional a
    /// nullable type, so a topic without an article gets a null ArticleStatus rather than the
    /// enum's zero value.
    /// </summary>
    public ContentStoreMappingProfile()
    {
        // ContentArticle entity -> ContentArticleItem: add PageTypeStr, StatusStr, ImageCount
        CreateMap<ContentArticle, ContentArticleItem>()
            .ForMember(dest => dest.PageTypeStr, opt => opt.MapFrom(src => src.PageType.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.ImageCount, opt => opt.MapFrom(src => src.Images != null ? src.Images.Count(i => !i.IsDeleted) : 0));

        // ContentArticle entity -> ContentArticleDetailModel: map composite fields
        CreateMap<ContentArticle, ContentArticleDetailModel>()
            .ForMember(dest => dest.TopicTitle, opt => opt.MapFrom(src => src.Topic != null ? src.Topic.Title : null))
            .ForMember(dest => dest.WeekNo, opt => opt.MapFrom(src => src.Topic != null ? src.Topic.WeekNo : 0))
            .ForMember(dest => dest.PageTypeStr, opt => opt.MapFrom(src => src.PageType.GetDescription()))
            .ForMember(dest => dest.SearchIntentStr, opt => opt.MapFrom(src => src.SearchIntent.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.AuthorName, opt => opt.MapFrom(src => src.Author != null ? src.Author.FullName : null))
            .ForMember(dest => dest.CheckerName, opt => opt.MapFrom(src => src.Checker != null ? src.Checker.FullName : null))
            .ForMember(dest => dest.AltTitles, opt => opt.Ignore())
            .ForMember(dest => dest.SecondaryKeywords, opt => opt.Ignore())
            .ForMember(dest => dest.Brief, opt => opt.Ignore())
            .ForMember(dest => dest.Faq, opt => opt.Ignore())
            .ForMember(dest => dest.Footer, opt => opt.Ignore())
            .ForMember(dest => dest.SelfScore, opt => opt.Ignore())
            .ForMember(dest => dest.Images, opt => opt.Ignore());

        // ContentImage -> ContentImageItem: add RoleStr, DecisionStr, StatusStr, ToolStr, decoded TextOnImage
        CreateMap<ContentImage, ContentImageItem>()
            .ForMember(dest => dest.RoleStr, opt => opt.MapFrom(src => src.Role.GetDescription()))
            .ForMember(dest => dest.DecisionStr, opt => opt.MapFrom(src => src.Decision.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.ToolStr, opt => opt.MapFrom(src => src.Tool.HasValue ? src.Tool.Value.GetDescription() : null))
            .ForMember(dest => dest.TextOnImage, opt => opt.MapFrom(src => ContentStoreJson.Deserialize<List<ContentTextOnImageModel>>(src.TextOnImageJson)));

        // ContentStyleBase -> ContentStyleBaseItem
        CreateMap<ContentStyleBase, ContentStyleBaseItem>();

        // ContentImageFrame -> ContentImageFrameItem
        CreateMap<ContentImageFrame, ContentImageFrameItem>();

        // ContentImageReference -> ContentImageReferenceItem
        CreateMap<ContentImageReference, ContentImageReferenceItem>();

        // ContentAuthor -> ContentAuthorItem
        CreateMap<ContentAuthor, ContentAuthorItem>()
            .ForMember(dest => dest.ArticleCount, opt => opt.Ignore());

        // ContentTopic -> ContentTopicItem
        CreateMap<ContentTopic, ContentTopicItem>()
            .ForMember(dest => dest.PageTypeStr, opt => opt.MapFrom(src => src.PageType.GetDescription()))
            .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => src.Status.GetDescription()))
            .ForMember(dest => dest.ArticleSlug, opt => opt.MapFrom(src => src.Article != null ? src.Article.Slug : null))
            .ForMember(dest => dest.ArticleStatus, opt => opt.MapFrom(src => src.Article != null ? (ContentArticleStatus?)src.Article.Status : null));
    }
}

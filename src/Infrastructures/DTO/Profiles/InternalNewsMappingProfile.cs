/*
 * Registers the internal news maps for the admin list and detail, the reader feed and detail, the
 * edit form, audiences and files. Each detail map inherits its list or feed map through
 * IncludeBase and adds only ignores, so the member rules live on the base map. Null titles, file
 * names and URLs become empty strings. Every member the services fill is ignored, so mapping
 * leaves it untouched.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles;

/// <summary>
/// The maps behind <see cref="InternalNewsMappingExtensions"/>. Names of enums are their
/// descriptions; what the services fill themselves (author names, read counts, blocks, files,
/// per-reader state) is left to them.
/// </summary>
public class InternalNewsMappingProfile : Profile
{
    /// <summary>
    /// Each ignored member must be set after mapping, or it keeps the destination's existing value.
    /// </summary>
    public InternalNewsMappingProfile()
    {
        // ScheduleCancelledBySystem is computed for each post by
        // InternalNewsAdminService.IsScheduleCancelledBySystem, so the list gets that flag without
        // the service setting it.
        CreateMap<InternalNewsPost, InternalNewsAdminListItem>()
            .ForMember(d => d.Title, o => o.MapFrom(s => s.Title ?? string.Empty))
            .ForMember(d => d.KindName, o => o.MapFrom(s => s.Kind.GetDescription()))
            .ForMember(d => d.StatusName, o => o.MapFrom(s => s.Status.GetDescription()))
            .ForMember(d => d.AudienceScopeName, o => o.MapFrom(s => s.AudienceScope.GetDescription()))
            .ForMember(d => d.ScheduleCancelledBySystem, o => o.MapFrom(s => InternalNewsAdminService.IsScheduleCancelledBySystem(s)))
            .ForMember(d => d.AuthorName, o => o.Ignore())
            .ForMember(d => d.ReadCount, o => o.Ignore());

        // IncludeBase brings in the list map's Title, name and flag rules; a rule added there also
        // applies here.
        CreateMap<InternalNewsPost, InternalNewsAdminDetailItem>()
            .IncludeBase<InternalNewsPost, InternalNewsAdminListItem>()
            .ForMember(d => d.HasUnpublishedChanges, o => o.Ignore())
            .ForMember(d => d.DraftVersion, o => o.Ignore())
            .ForMember(d => d.Audiences, o => o.Ignore())
            .ForMember(d => d.Blocks, o => o.Ignore())
            .ForMember(d => d.Files, o => o.Ignore());

        // The feed item has its own Title and KindName rules and no status or scope names. IsRead
        // and IsAcknowledged depend on the reader and are left unset.
        CreateMap<InternalNewsPost, InternalNewsFeedItem>()
            .ForMember(d => d.Title, o => o.MapFrom(s => s.Title ?? string.Empty))
            .ForMember(d => d.KindName, o => o.MapFrom(s => s.Kind.GetDescription()))
            .ForMember(d => d.AuthorName, o => o.Ignore())
            .ForMember(d => d.IsRead, o => o.Ignore())
            .ForMember(d => d.IsAcknowledged, o => o.Ignore());

        // Inherits the feed rules the same way the admin detail inherits the list rules.
        CreateMap<InternalNewsPost, InternalNewsDetailItem>()
            .IncludeBase<InternalNewsPost, InternalNewsFeedItem>()
            .ForMember(d => d.AcknowledgedAt, o => o.Ignore())
            .ForMember(d => d.Blocks, o => o.Ignore())
            .ForMember(d => d.Files, o => o.Ignore());

        // The editable fields only: status, author, scope, audiences and publishing are the
        // service's to set.
        CreateMap<InternalNewsPostModel, InternalNewsPost>()
            .ForMember(d => d.Id, o => o.Ignore())
            .ForMember(d => d.Title, o => o.MapFrom(s => s.Title == null ? null : s.Title.Trim()))
            .ForMember(d => d.Summary, o => o.MapFrom(s => s.Summary == null ? null : s.Summary.Trim()))
            .ForMember(d => d.CoverImageUrl, o => o.MapFrom(s => string.IsNullOrWhiteSpace(s.CoverImageUrl) ? null : s.CoverImageUrl.Trim()))
            .ForMember(d => d.AudienceScope, o => o.Ignore())
            .ForMember(d => d.Audiences, o => o.Ignore());

        // TargetName and IsFranchiseOnly are ignored, so apart from KindName the entity supplies
        // only the members matched by name.
        CreateMap<InternalNewsAudience, InternalNewsAudienceItem>()
            .ForMember(d => d.KindName, o => o.MapFrom(s => s.Kind.GetDescription()))
            .ForMember(d => d.TargetName, o => o.Ignore())
            .ForMember(d => d.IsFranchiseOnly, o => o.Ignore());

        // Both strings fall back to empty rather than null, so a file row never carries a null
        // name or URL.
        CreateMap<InternalNewsFile, InternalNewsFileItem>()
            .ForMember(d => d.FileName, o => o.MapFrom(s => s.FileName ?? string.Empty))
            .ForMember(d => d.Url, o => o.MapFrom(s => s.Url ?? string.Empty));
    }
}

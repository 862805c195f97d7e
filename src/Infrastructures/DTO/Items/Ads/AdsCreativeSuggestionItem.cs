/*
 * Carries a suggested creative: its name, scored text lists, source references, platform limits
 * and free-form notes.
 */
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsCreativeSuggestionItem
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Holds AdsTextSuggestion objects rather than plain strings, unlike AdsCreativeItem.
    /// </summary>
    public List<AdsTextSuggestion> Headlines { get; set; } = [];
    public List<AdsTextSuggestion> Descriptions { get; set; } = [];
    public string? FinalUrl { get; set; }
    public string? ImageUrl { get; set; }
    public Guid? MarketingContentId { get; set; }
    public int? PostId { get; set; }
    /// <summary>
    /// Starts as a new instance, so it is non-null by default.
    /// </summary>
    public AdsCreativeLimits Limits { get; set; } = new();
    public List<string> Notes { get; set; } = [];
}

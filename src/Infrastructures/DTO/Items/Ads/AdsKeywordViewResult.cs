/*
 * Adds the positive and negative keyword lists to the keyword context; both start empty.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

using Lada.Framework.Data.Enums;

public class AdsKeywordViewResult : AdsKeywordContextResult
{
    public List<AdsKeywordItem> Keywords { get; set; } = [];
    public List<AdsKeywordItem> NegativeKeywords { get; set; } = [];
}

using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>Audience targeting of an ad group: keywords, locations and languages as JSON arrays, age and gender.</summary>
public class AdsTargeting : BaseEntityWithKey<Guid>
{
    public Guid AdsGroupId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? KeywordsJson { get; set; }
    public string? LocationsJson { get; set; }
    public string? LanguagesJson { get; set; }
    public int? AgeFrom { get; set; }
    public int? AgeTo { get; set; }
    public string? Gender { get; set; }
    public string? PlatformPayloadJson { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>A staff member's score on one criterion for one day, over a measuring window.</summary>
public class ChatQualityScore : BaseEntityWithKey<int>
{
    public int StaffId { get; set; }
    public DateTimeOffset ScoreDate { get; set; }
    public string CriterionCode { get; set; }
    public decimal RawValue { get; set; }
    public int Sample { get; set; }
    public decimal NormalizedScore { get; set; }
    public DateTimeOffset WindowFrom { get; set; }
    public DateTimeOffset WindowTo { get; set; }
}

using Lada.Framework.Data.Domains.BaseEntities;
using System.ComponentModel.DataAnnotations.Schema;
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

    /// <summary>A stored 0 with Sample 0 means "no samples", so the readable score is null then.</summary>
    [NotMapped]
    public decimal? Score => Sample > 0 ? NormalizedScore : null;

    [NotMapped]
    public int SampleCount => Sample;

    /// <summary>Without samples the day's value is only a placeholder.</summary>
    [NotMapped]
    public bool IsProvisional => Sample <= 0;

    /// <summary>Scored at the floor: the raw value sits at or past the bad threshold.</summary>
    [NotMapped]
    public bool IsSlipping => Sample > 0 && NormalizedScore <= 0m;
}

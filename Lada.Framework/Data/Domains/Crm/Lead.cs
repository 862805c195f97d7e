using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Crm;

/// <summary>
/// A sales lead left through the public site.
/// </summary>
public class Lead : BaseEntityWithKey<int>
{
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Message { get; set; }
    /// <summary>Page of the site the lead form was sent from.</summary>
    public string? SourcePath { get; set; }
    /// <summary>Staff member in charge (person in charge).</summary>
    public int PicId { get; set; }
    public string? PicUserName { get; set; }
    public LeadStatus LeadStatus { get; set; }
    public string? StatusContent { get; set; }
}

/*
 * Describes one job opening for an agency. It holds the title, department and position, a salary
 * range, description and requirements, the posting window from StartDate to EndDate and a status.
 * It also holds the candidates and tags attached to the opening, plus an Open Graph image and an
 * SEO address record.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Tin tuyển dụng.
/// </summary>
public class JobPost : BaseEntityWithKey<int>
{
    public string? Title { get; set; }
    public int AgencyId { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }
    /// <summary>
    /// MinSalary and MaxSalary are separate plain decimals; nothing here keeps MinSalary at or
    /// below MaxSalary.
    /// </summary>
    public decimal MinSalary { get; set; }
    public decimal MaxSalary { get; set; }
    public string? Thumbnail { get; set; }
    public string? Description { get; set; }
    public string? ExperienceRequirements { get; set; }
    public string? WorkingAddress { get; set; }
    public string? JobType { get; set; }
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate { get; set; }
    public string? Email { get; set; }
    public JobStatus JobStatus { get; set; }
    public virtual ICollection<Candidate> Candidates { get; set; } = new List<Candidate>();
    public virtual ICollection<JobPostTag> JobPostTags { get; set; } = new List<JobPostTag>();
    /// <summary>Ảnh chia sẻ mạng xã hội (Open Graph).</summary>
    public string? OgImage { get; set; }
    /// <summary>SEO address of the job post page.</summary>
    public virtual Lada.Framework.Data.Domains.Cms.UrlRecord? UrlRecord { get; set; }
}

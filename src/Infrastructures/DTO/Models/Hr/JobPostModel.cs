/*
 * Edit model for a job posting tied to an agency. It holds a salary range, work details, a posting
 * window from StartDate to EndDate, and its tags.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

/// <summary>
/// Tin tuyển dụng tạo mới hay cập nhật, kèm các thẻ.
/// </summary>
public class JobPostModel : BaseModel<int>
{
    public string Title { get; set; }
    public int AgencyId { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }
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
    /// <summary>
    /// Tags start as an empty list, so a post sent without tags gives an empty list, not null.
    /// </summary>
    public List<JobPostTagModel> Tags { get; set; } = new();
}

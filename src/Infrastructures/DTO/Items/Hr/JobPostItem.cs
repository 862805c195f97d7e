/*
 * Shows a job post with its agency, position, salary range, dates, contact details and status,
 * plus the number of candidates. Most string members are marked required, so any object
 * initializer must set them or the code will not compile. Id, AgencyId, the salary amounts,
 * JobStatus and CandidateCount can be left at their defaults.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Infrastructures.Helpers;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class JobPostItem
    {
        public int Id { get; set; }
        public required string Title { get; set; }
        public required string CreatedTime { get; set; }
        public int AgencyId { get; set; }
        public required string Agency { get; set; }
        public required string Position { get; set; }
        public decimal MinSalary { get; set; }
        public decimal MaxSalary { get; set; }
        public required string CreatedBy { get; set; }
        public required string Thumbnail { get; set; }
        public required string Slug { get; set; }
        public required string Description { get; set; }
        public required string ExperienceRequirements { get;  set; }
        public required string WorkingAddress { get; set; }
        public required string JobType { get; set; }
        public required string StartDate { get; set; }
        public required string EndDate { get; set; }
        public required string Email { get; set; }
        public JobStatus JobStatus { get; set; }
        /// <summary>
        /// Read-only label that is recomputed from JobStatus on each access.
        /// </summary>
        public string JobStatusStr => EnumHelper.GetDescription(JobStatus);
        public int CandidateCount { get; set; }
    }

}

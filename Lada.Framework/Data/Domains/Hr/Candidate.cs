/*
 * Holds one job candidate: contact details, status and status note, appointment time, an optional
 * job post, source, recruiter, onboarding time, and the uploaded CV's name, path, type, size,
 * upload time and URL.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Ứng viên.
/// </summary>
public class Candidate : BaseEntityWithKey<int>
{
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// YearOfBirth is stored as text, so it is not checked as a number here.
    /// </summary>
    public string? YearOfBirth { get; set; }
    public string? Address { get; set; }
    public string? Introduction { get; set; }
    public CandidateStatus Status { get; set; }
    public string? StatusContent { get; set; }
    public DateTimeOffset? AppointmentTime { get; set; }
    public int? JobId { get; set; }
    public string? Note { get; set; }
    public CandidateSource Source { get; set; }
    public int? RecruiterId { get; set; }
    public string? RecruiterName { get; set; }
    public DateTimeOffset? OnboardedTime { get; set; }
    public string? CvFileName { get; set; }
    public string? CvFilePath { get; set; }
    public string? CvFileType { get; set; }
    /// <summary>
    /// CvFileSize is non-nullable, so it defaults to zero for a candidate with no CV.
    /// </summary>
    public long CvFileSize { get; set; }
    public DateTimeOffset? CvUploadedTime { get; set; }
    public virtual JobPost? Job { get; set; }
    public string? CvFileUrl { get; set; }
}

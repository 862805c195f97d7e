/*
 * Carries a recruitment candidate's profile, status, appointment, recruiter and CV file details
 * for display. Whether the candidate has a CV is decided from the file name alone.
 */
using System;
using Lada.Framework.Data.Domains.Hr;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

public class CandidateItem
{
    public int Id { get; set; }
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public string? Introduction { get; set; }

    /// <summary>
    /// New items default to NewOrApplied. StatusStr and StatusContent are set separately and are
    /// not derived from Status here.
    /// </summary>
    public CandidateStatus Status { get; set; } = CandidateStatus.NewOrApplied;
    public string? StatusStr { get; set; }
    public string? StatusContent { get; set; }

    public DateTimeOffset? AppointmentTime { get; set; }
    public string? Note { get; set; }
    
    // Thông tin người tạo
    public string? CreatedBy { get; set; }
    public string? CreatedTime { get; set; }

    public string? YearOfBirth { get; set; }
    public int? RecruiterId { get; set; }
    /// <summary>
    /// Defaults to an empty string, while nullable text fields such as Note default to null.
    /// </summary>
    public string? RecruiterName { get; set; } = "";
    public DateTimeOffset? OnboardedTime { get; set; }

    // CV file info
    public string? CvFileName { get; set; } = "";
    public string? CvFileUrl { get; set; } = "";
    public string? CvFileType { get; set; } = "";
    public long CvFileSize { get; set; }
    public string? CvUploadedTime { get; set; } = "";
    /// <summary>
    /// True only when CvFileName is neither null nor empty. The URL, type and size are not checked,
    /// so an item with a CvFileUrl but an empty name reports no CV.
    /// </summary>
    public bool HasCv => !string.IsNullOrEmpty(CvFileName);
}

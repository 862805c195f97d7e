/*
 * Holds a recruitment candidate's data for forms and lists, with data-annotation rules that return
 * Vietnamese validation messages when input is bound and validated. Read-only properties derive
 * display text: enum descriptions for status and source, a formatted CV size and upload time, and
 * a flag for whether a CV is stored. An uploaded CV arrives through CvFile, while the stored
 * file's name, path, type, size and URL are kept in separate fields.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class CandidateModel : BaseModel<int>
{
    [Required(ErrorMessage = "Vui lòng nhập họ và tên")]
    [StringLength(128, ErrorMessage = "Họ và tên không được vượt quá 128 ký tự")]
    [Display(Name = "Họ và tên")]
    public string FullName { get; set; } = "";

    [Required(ErrorMessage = "Vui lòng nhập số điện thoại")]
    [StringLength(128, ErrorMessage = "Số điện thoại không được vượt quá 128 ký tự")]
    [Phone(ErrorMessage = "Số điện thoại không hợp lệ")]
    [Display(Name = "Số điện thoại")]
    public string PhoneNumber { get; set; } = "";

    [StringLength(64, ErrorMessage = "Năm sinh không được vượt quá 64 ký tự")]
    [Display(Name = "Năm sinh")]
    public string YearOfBirth { get; set; } = "";

    [Required(ErrorMessage = "Vui lòng nhập địa chỉ")]
    [StringLength(512, ErrorMessage = "Địa chỉ không được vượt quá 512 ký tự")]
    [Display(Name = "Địa chỉ")]
    public string Address { get; set; } = "";

    [StringLength(1024, ErrorMessage = "Giới thiệu không được vượt quá 1024 ký tự")]
    [Display(Name = "Giới thiệu về bản thân")]
    public string Introduction { get; set; } = "";

    [Display(Name = "Trạng thái")]
    public CandidateStatus Status { get; set; } = CandidateStatus.New;

    /// <summary>
    /// Recomputed from Status on each read through EnumHelper, and having no setter, binding cannot
    /// set it.
    /// </summary>
    public string StatusStr => EnumHelper.GetDescription(Status);

    [StringLength(512, ErrorMessage = "Nội dung trạng thái không được vượt quá 512 ký tự")]
    [Display(Name = "Nội dung trạng thái")]
    public string StatusContent { get; set; } = "";

    [Display(Name = "Thời gian hẹn phỏng vấn")]
    public DateTimeOffset? AppointmentTime { get; set; }

    [Display(Name = "Vị trí tuyển dụng")]
    public int? JobId { get; set; }

    [StringLength(512, ErrorMessage = "Ghi chú không được vượt quá 512 ký tự")]
    [Display(Name = "Ghi chú")]
    public string Note { get; set; } = "";

    [Display(Name = "Nguồn ứng viên")]
    public CandidateSource Source { get; set; } = CandidateSource.Other;

    public string SourceStr => EnumHelper.GetDescription(Source);

    [Display(Name = "Người phụ trách tuyển")]
    public int? RecruiterId { get; set; }

    public string RecruiterName { get; set; } = "";

    public DateTimeOffset? OnboardedTime { get; set; }

    // CV fields
    [StringLength(256, ErrorMessage = "Tên file CV không được vượt quá 256 ký tự")]
    [Display(Name = "Tên file CV")]
    public string CvFileName { get; set; } = "";

    public string CvFilePath { get; set; } = "";

    [Display(Name = "Loại file")]
    public string CvFileType { get; set; } = "";

    [Display(Name = "Kích thước file")]
    public long CvFileSize { get; set; }

    /// <summary>
    /// Empty for a zero or negative size; otherwise uses FormatFileSize, so 1536 bytes shows as
    /// "1.5 KB".
    /// </summary>
    public string CvFileSizeDisplay => CvFileSize > 0 ? FormatFileSize(CvFileSize) : "";

    [Display(Name = "Thời gian upload CV")]
    public DateTimeOffset? CvUploadedTime { get; set; }

    /// <summary>
    /// Uses day-first order and a 24-hour clock in the value's own offset; empty when no upload
    /// time is set.
    /// </summary>
    public string CvUploadedTimeDisplay => CvUploadedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

    public string CvFileUrl { get; set; } = "";

    /// <summary>File CV (Create/Update).</summary>
    [Display(Name = "File CV")]
    public IFormFile? CvFile { get; set; } = null;

    /// <summary>
    /// True only when both the stored file name and path are non-empty; the URL, type and size are
    /// not checked.
    /// </summary>
    public bool HasCv => !string.IsNullOrEmpty(CvFileName) && !string.IsNullOrEmpty(CvFilePath);

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB, then prints up to two
    /// decimals with trailing zeros dropped. Example: 5,242,880 bytes becomes 5120 KB, then 5,
    /// shown as "5 MB"; sizes of 1024 GB or more stay in GB.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}

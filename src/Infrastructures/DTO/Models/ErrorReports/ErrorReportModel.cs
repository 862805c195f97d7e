/*
 * Defines a user error report with URL, description, reporter contact, browser and device text and
 * images, plus an update model that sets a status and admin note on one report. Url and
 * ErrorDescription are required. The other fields are optional with length caps.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ErrorReports;

public class ErrorReportModel
{
    [Required(ErrorMessage = "URL là bắt buộc")]
    [MaxLength(2048, ErrorMessage = "URL không được vượt quá 2048 ký tự")]
    public string Url { get; set; } = string.Empty;

    [Required(ErrorMessage = "Mô tả lỗi là bắt buộc")]
    [MaxLength(2000, ErrorMessage = "Mô tả lỗi không được vượt quá 2000 ký tự")]
    public string ErrorDescription { get; set; } = string.Empty;

    [MaxLength(255, ErrorMessage = "Tên người báo lỗi không được vượt quá 255 ký tự")]
    public string ReporterName { get; set; } = string.Empty;

    [EmailAddress(ErrorMessage = "Email không hợp lệ")]
    [MaxLength(255, ErrorMessage = "Email không được vượt quá 255 ký tự")]
    public string? ReporterEmail { get; set; }

    /// <summary>
    /// The Phone and EmailAddress checks accept null, so a contact field left out does not fail.
    /// </summary>
    [Phone(ErrorMessage = "Số điện thoại không hợp lệ")]
    [MaxLength(20, ErrorMessage = "Số điện thoại không được vượt quá 20 ký tự")]
    public string? ReporterPhone { get; set; }

    [MaxLength(500, ErrorMessage = "Thông tin trình duyệt không được vượt quá 500 ký tự")]
    public string BrowserInfo { get; set; } = string.Empty;

    [MaxLength(500, ErrorMessage = "Thông tin thiết bị không được vượt quá 500 ký tự")]
    public string DeviceInfo { get; set; } = string.Empty;

    /// <summary>
    /// Images defaults to an empty list; nothing here limits its count or file size.
    /// </summary>
    public List<IFormFile> Images { get; set; } = [];
}

public class ErrorReportUpdateModel
{
    public int Id { get; set; }
    public Lada.Framework.Data.Enums.ErrorReportStatus Status { get; set; }

    [MaxLength(1000, ErrorMessage = "Ghi chú admin không được vượt quá 1000 ký tự")]
    public string AdminNote { get; set; } = string.Empty;
}

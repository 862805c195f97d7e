/*
 * Defines a redirect from an old path to a target URL, with an HTTP status code, an enabled flag,
 * an optional note and audit fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class UrlRedirectModel
{
    public int? Id { get; set; }

    [Required(ErrorMessage = "Đường dẫn cũ không được để trống")]
    [MaxLength(512, ErrorMessage = "Đường dẫn cũ tối đa 512 ký tự")]
    public string FromPath { get; set; } = "";

    [Required(ErrorMessage = "Địa chỉ đích không được để trống")]
    [MaxLength(512, ErrorMessage = "Địa chỉ đích tối đa 512 ký tự")]
    public string ToUrl { get; set; } = "";

    /// <summary>
    /// Range on an int admits only 301 and 302, so a value such as 300 or 303 fails; the default of
    /// 301 passes unchanged.
    /// </summary>
    [Range(301, 302, ErrorMessage = "Mã chuyển hướng chỉ nhận 301 (vĩnh viễn) hoặc 302 (tạm thời)")]
    public int StatusCode { get; set; } = 301;

    public bool IsEnabled { get; set; } = true;

    [MaxLength(512, ErrorMessage = "Ghi chú tối đa 512 ký tự")]
    public string? Note { get; set; }

    public int? UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}

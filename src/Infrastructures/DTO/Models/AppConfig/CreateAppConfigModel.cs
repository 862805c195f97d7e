/*
 * Holds the input for creating an app configuration entry. Data annotations reject a missing or
 * empty Key or Value and cap the length of all three strings.
 */
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;

public class CreateAppConfigModel : BaseModel<int>
{
    [Required(ErrorMessage = "Key là bắt buộc")]
    [MaxLength(512, ErrorMessage = "Key không được vượt quá 512 ký tự")]
    public string Key { get; set; } = string.Empty;

    [Required(ErrorMessage = "Value là bắt buộc")]
    [MaxLength(1024, ErrorMessage = "Value không được vượt quá 1024 ký tự")]
    public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Description has no Required attribute, so null or empty passes; only a value longer than
    /// 2048 characters fails.
    /// </summary>
    [MaxLength(2048, ErrorMessage = "Description không được vượt quá 2048 ký tự")]
    public string Description { get; set; }
}

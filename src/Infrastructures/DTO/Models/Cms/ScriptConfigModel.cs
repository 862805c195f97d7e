/*
 * Stores one script snippet placed at a chosen position, with a name, an active flag, a
 * description, and audit fields for who created it and who last changed it.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class ScriptConfigModel
{
    /// <summary>
    /// Id is nullable, so a request can omit it.
    /// </summary>
    public int? Id { get; set; }

    [Required(ErrorMessage = "Vị trí không được để trống")]
    public ScriptPosition Position { get; set; }

    [Required(ErrorMessage = "Tên không được để trống")]
    [MaxLength(128, ErrorMessage = "Tên tối đa 128 ký tự")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Required rejects an empty ScriptContent and MaxLength caps it at 2048 characters; Name must
    /// likewise be non-empty and at most 128 characters.
    /// </summary>
    [Required(ErrorMessage = "Nội dung script không được để trống")]
    [MaxLength(2048, ErrorMessage = "Script tối đa 2048 ký tự")]
    public string ScriptContent { get; set; } = "";

    public bool IsActive { get; set; } = true;

    [MaxLength(512, ErrorMessage = "Mô tả tối đa 512 ký tự")]
    public string Description { get; set; } = "";

    public int? CreatedBy { get; set; }
    public int? UpdatedBy { get; set; }
    public DateTime? CreatedTime { get; set; }
    public DateTime? UpdatedTime { get; set; }

    public string CreatedByUserName { get; set; } = "";
    public string UpdatedByUserName { get; set; } = "";
}

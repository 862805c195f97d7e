/*
 * Describes one incoming lead: name, phone, message, source path, timestamps with formatted forms,
 * the assigned user, lead status and a status note.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

public class LeadItem
{
    public int Id { get; set; }

    /// <summary>
    /// MaxLength limits apply only where data-annotation validation is run.
    /// </summary>
    [MaxLength(128)]
    public string FullName { get; set; }

    [MaxLength(512)]
    public string PhoneNumber { get; set; }

    public string Message { get; set; }

    public string SourcePath { get; set; }

	public DateTimeOffset? CreatedTime { get; set; }
	/// <summary>
	/// Formats as day/month/year with 24-hour time in the offset's own clock; a null time gives an
	/// empty string.
	/// </summary>
	public string CreatedTimeDisplay => CreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

	public DateTimeOffset? UpdatedTime { get; set; }
	public string UpdatedTimeDisplay => UpdatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

	public int PicId { get; set; }
    public string PicUserName { get; set; } = string.Empty;

    public LeadStatus LeadStatus { get; set; } = LeadStatus.New;
    /// <summary>
    /// Computed on each read from the enum's description, so it always tracks LeadStatus.
    /// </summary>
    public string LeadStatusStr => EnumHelper.GetDescription(LeadStatus);

    public string StatusContent { get; set; } = string.Empty;
}

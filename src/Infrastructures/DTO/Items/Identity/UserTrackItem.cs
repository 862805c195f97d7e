/*
 * Records one tracked action on a user: the action and its source, an optional amount, optional
 * before and after data, and who created the entry and when.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;

public class UserTrackItem
{
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public UserTrackAction Action { get; set; }
    public string ActionName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Note { get; set; } = "";
    public decimal? Amount { get; set; }
    /// <summary>
    /// DataBefore and DataAfter are nullable text, so an entry can carry neither.
    /// </summary>
    public string? DataBefore { get; set; }
    public string? DataAfter { get; set; }
    public ActionSource ActionSource { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public int CreatedBy { get; set; }
    public string CreatedByUserName { get; set; } = "";
}

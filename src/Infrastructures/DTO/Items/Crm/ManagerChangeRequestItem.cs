/*
 * Describes a request to change a customer's manager: the customer, the current manager, the
 * reason, status, and who processed it, when and with what note.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

public class ManagerChangeRequestItem
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public int CurrentManagerId { get; set; }
    public string CurrentManagerName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public ManagerChangeRequestStatus Status { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public DateTimeOffset? ProcessedTime { get; set; }
    /// <summary>
    /// ProcessedBy is a non-nullable int, so it holds 0 until set, while ProcessedTime can be null.
    /// </summary>
    public int ProcessedBy { get; set; }
    public string ProcessedByName { get; set; } = string.Empty;
    public string ProcessedNote { get; set; } = string.Empty;
}

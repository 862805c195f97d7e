/*
 * A one-off pay adjustment for a user in a given month and year; IsPenalty flags a penalty, and
 * nothing here restricts the sign of Amount.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class PayrollAdjustmentModel
{
    public Guid? Id { get; set; }
    public int UserId { get; set; }
    public int AppliesToMonth { get; set; }
    public int AppliesToYear { get; set; }
    public decimal Amount { get; set; }
    public bool IsPenalty { get; set; }
    public string Reason { get; set; } = string.Empty;
}

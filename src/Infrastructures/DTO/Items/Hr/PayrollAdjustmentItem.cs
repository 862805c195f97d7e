/*
 * Records one payroll adjustment for a user in a given month and year, with its amount, type
 * label, reason, and creator and creation time as text. IsPenalty is stored separately from
 * TypeStr and Amount, so the three must be set consistently.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class PayrollAdjustmentItem
    {
        public Guid Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string UserFullName { get; set; } = string.Empty;
        public int AppliesToMonth { get; set; }
        public int AppliesToYear { get; set; }
        public decimal Amount { get; set; }
        public string TypeStr { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string CreatedTime { get; set; } = string.Empty;
        public string CreatedByUserName { get; set; } = string.Empty;
        public bool IsPenalty { get; set; }
    }
}

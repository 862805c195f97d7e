/*
 * Defines a kind of leave: whether it is paid, the default days per year and an optional maximum,
 * how many days carry over and the deadline month for them, whether an attachment is required, a
 * sort order and an active flag.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class LeaveTypeItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public bool IsPaidLeave { get; set; }
        public int DefaultDaysPerYear { get; set; }
        public int? MaxDaysPerYear { get; set; }
        public int MaxCarryOverDays { get; set; }
        public int CarryOverDeadlineMonth { get; set; }
        public bool RequiresAttachment { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }
}

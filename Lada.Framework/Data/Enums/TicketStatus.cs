using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái phiếu thưởng/phạt.
/// </summary>
public enum TicketStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Executed = 3,
    Completed = 4,
    Cancelled = 5,
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại phiếu thưởng/phạt.
/// </summary>
public enum TicketType
{
    Reward = 1,
    Penalty = 2,
    Debit = 3,
}

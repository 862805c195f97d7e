using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Nguồn tạo phiếu thưởng/phạt.
/// </summary>
public enum TicketSource
{
    Manual = 0,
    Auto = 1,
    AutoPenalty = 2,
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Hành động của một mức phạt tự động. Warning và WarningMessage là tên khác của Reminder (nhắc nhở, không phạt tiền).
/// </summary>
public enum PenaltyActionType
{
    Reminder = 1,
    Warning = Reminder,
    WarningMessage = Reminder,
    Penalty = 4,
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Hành động của một mức phạt tự động.
/// </summary>
public enum PenaltyActionType
{
    Reminder = 1,
    Warning = 2,
    WarningMessage = 3,
    Penalty = 4,
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Khi nào bộ đếm vi phạm được đặt lại.
/// </summary>
public enum ResetPolicy
{
    Never = 0,
    Monthly = 1,
    Quarterly = 2,
}

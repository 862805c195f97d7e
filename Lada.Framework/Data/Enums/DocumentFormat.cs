using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// The format a stored document must have. Unknown takes the format from the file name and
/// accepts any of the known ones.
/// </summary>
public enum DocumentFormat
{
    [Description("Chưa xác định")]
    Unknown = 0,
    [Description("PDF")]
    PDF = 1,
    [Description("Word")]
    Word = 2,
    [Description("Excel")]
    Excel = 3
}

using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// What a premise photo shows; an upload without a type counts as Outside.
/// </summary>
public enum PremiseMediaType
{
    [Description("Bên ngoài")]
    Outside = 0,
    [Description("Bên trong")]
    Inside = 1,
    [Description("Giấy tờ")]
    Document = 2,
}

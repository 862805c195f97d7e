/*
 * Tells how internal prices are produced: typed by hand, multiplied by a coefficient, by a
 * per-area coefficient, or by formula.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

public enum InternalPriceGenerationMode
{
    [Description("Nhập tay")]
    Manual = 0,
    [Description("Nhân hệ số")]
    Coefficient = 1,
    [Description("Hệ số theo vùng")]
    AreaCoefficient = 2,
    [Description("Sinh theo công thức")]
    FormulaGenerated = 3
}

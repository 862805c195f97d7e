using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Cách khớp khoản nạp với ví.</summary>
public enum FranchiseDepositMatchMethod
{
    [Description("Hệ thống tự khớp")]
    HeThong = 0,
    [Description("Khớp tay")]
    Manual = 1
}

using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Phạm vi áp dụng của một phiên bản giá nội bộ.</summary>
public enum InternalPriceScopeType
{
    [Description("Toàn mạng")]
    Network = 0,
    [Description("Bưu cục được chọn")]
    Selected = 1,

    // Other names the code uses for the same two scopes.
    All = Network,
    AllSystem = Network,
    Global = Network,
    NationWide = Network,
    SelectedAgencies = Selected
}

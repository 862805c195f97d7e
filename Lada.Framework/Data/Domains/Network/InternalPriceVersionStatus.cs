using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

public enum InternalPriceVersionStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đã duyệt")]
    Approved = 1,
    [Description("Đã huỷ")]
    Cancelled = 2,

    /// <summary>A draft waits for approval: the same stored state.</summary>
    Pending = Draft,
    /// <summary>Approved versions are the ones in force (within their dates).</summary>
    Active = Approved,
    Published = Approved
}

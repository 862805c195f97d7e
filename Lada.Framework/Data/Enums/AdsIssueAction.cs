using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>What the issue list offers to fix an issue.</summary>
public enum AdsIssueAction
{
    [Description("Mở chiến dịch")]
    OpenCampaign = 1,
    [Description("Mở trang kết nối")]
    OpenConnections = 2,
    [Description("Đẩy lại chiến dịch")]
    RetryCampaign = 3,
    [Description("Đồng bộ tài khoản")]
    SyncAccount = 4,
    [Description("Đồng bộ số liệu")]
    SyncMetrics = 5,
}

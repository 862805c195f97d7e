using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Goal of a campaign; platform channel types read back map onto it (Search, Shopping, Display, Video, Mixed).</summary>
public enum AdsObjective
{
    [Description("Không xác định")]
    Unknown = 0,
    [Description("Nhận diện thương hiệu")]
    Awareness = 1,
    [Description("Lưu lượng truy cập")]
    Traffic = 2,
    [Description("Doanh số")]
    Sales = 3,
    [Description("Tìm kiếm")]
    Search = 4,
    [Description("Mua sắm")]
    Shopping = 5,
    [Description("Hiển thị")]
    Display = 6,
    [Description("Video")]
    Video = 7,
    [Description("Nhiều kênh")]
    Mixed = 8,
}

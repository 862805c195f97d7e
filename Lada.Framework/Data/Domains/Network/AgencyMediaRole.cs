using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Vai trò của ảnh trên trang bưu cục.</summary>
public enum AgencyMediaRole
{
    [Description("Ảnh bìa")]
    Cover = 1,
    [Description("Bộ sưu tập")]
    Gallery = 2,
    [Description("Khác")]
    Other = 3
}

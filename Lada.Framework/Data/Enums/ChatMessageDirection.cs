namespace Lada.Framework.Data.Enums;

/// <summary>Chiều tin nhắn; Vao/Ra và Outbound là tên khác của hai chiều.</summary>
public enum ChatMessageDirection
{
    /// <summary>Khách gửi vào.</summary>
    Incoming = 1,
    /// <summary>Kênh gửi ra.</summary>
    Outgoing = 2,

    Vao = Incoming,
    Outbound = Outgoing,
    Ra = Outgoing,
}

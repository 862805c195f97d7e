namespace Lada.Framework.Data.Enums;

public enum ChatMessageDirection
{
    Incoming = 1,
    Outbound = 2,
    Outgoing = 3,
    Ra = 4,
    Vao = 5,
}

namespace Lada.Framework.Data.Enums;

public enum ChatQuickReplyScope
{
    Personal = 1,
    SharedAccount = 2,
}

/*
 * Scope of a chat quick reply, either personal or shared.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum ChatQuickReplyScope
{
    [Description("Cá nhân")]
    Personal = 1,
    [Description("Dùng chung")]
    SharedAccount = 2,
}

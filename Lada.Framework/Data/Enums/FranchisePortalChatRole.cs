/*
 * Speaker of a franchise portal chat message, where User is 0.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum FranchisePortalChatRole
{
    [Description("Khách")]
    User = 0,
    [Description("Trợ lý")]
    Assistant = 1
}

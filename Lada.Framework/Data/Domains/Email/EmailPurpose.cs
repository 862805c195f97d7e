using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Email;

/// <summary>Why an e-mail was sent, as recorded in EmailLog.</summary>
public enum EmailPurpose
{
    [Description("Khác")]
    Other = 0,
    [Description("Gửi thử")]
    TestSend = 1,
}

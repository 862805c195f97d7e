using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Links a conversation to a customer record.
/// </summary>
public class LinkChatCustomerModel
{
    /// <summary>
    /// Required on a non-nullable int never fails; 0 binds when omitted.
    /// </summary>
    [Required]
    public int ConversationId { get; set; }

    [Required]
    public string CustomerKeyword { get; set; } = string.Empty;

    /// <summary>
    /// 0 = không có CustomerId
    /// </summary>
    [Required]
    public int CustomerId { get; set; }

    /// <summary>
    /// true = ghi liên hệ vào hồ sơ KH; false = chỉ ghi vào hội thoại
    /// </summary>
    public bool WriteContact { get; set; }
}

using System;
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

/// <summary>
/// Model set presence.
/// </summary>
public class ChatPresenceModel
{
    /// <summary>
    /// StaffId has no range check here, so 0 binds.
    /// </summary>
    public int StaffId { get; set; }
    /// <summary>
    /// Defaults to Online.
    /// </summary>
    public ChatAgentStatus SelfStatus { get; set; } = ChatAgentStatus.Online;

    /// <summary>UntilTime cho away/busy. Null = vô thời hạn</summary>
    public DateTimeOffset? UntilTime { get; set; }

    [MaxLength(255, ErrorMessage = "Ghi chú tối đa 255 ký tự.")]
    public string Note { get; set; } = string.Empty;
}

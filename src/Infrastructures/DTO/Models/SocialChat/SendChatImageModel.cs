/*
 * Form payload that sends one uploaded image, with an optional caption, into a chat conversation.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;

public class SendChatImageModel
{
    [Required]
    public int ConversationId { get; set; }

    public string? Caption { get; set; }

    [Required]
    public IFormFile File { get; set; } = null!;
}

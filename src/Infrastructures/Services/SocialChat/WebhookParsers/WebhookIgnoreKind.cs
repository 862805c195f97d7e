/*
 * Has only two members, so code switching on it needs to handle just ByDesign and Unsupported.
 */
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

/// <summary>
/// Phân loại lý do webhook không tạo ra tin hội thoại.
/// </summary>
public enum WebhookIgnoreKind
{
    ByDesign,

    Unsupported
}

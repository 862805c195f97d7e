/*
 * Represents one customer's thread on one chat channel and platform, linked to an external
 * conversation and user and optionally to a Customer. It records the assigned staff and assignment
 * mode, the status and last message, and timestamps for waiting, first response, staff replies and
 * SLA or queue reminders. It also keeps an SLA breach count and an unread count.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SocialChat;

/// <summary>One customer's thread on one channel, with its assignee, status and SLA marks.</summary>
public class ChatConversation : BaseEntityWithKey<int>
{
    public int ChatChannelId { get; set; }
    /// <summary>
    /// ChatChannel, ExternalUserId, ExternalUserName and Customer are declared non-nullable but
    /// have no initial value, so they stay null until set or loaded.
    /// </summary>
    public ChatChannel ChatChannel { get; set; }
    public SocialPlatform Platform { get; set; }
    public string? ExternalConversationId { get; set; }
    public string ExternalUserId { get; set; }
    public string ExternalUserName { get; set; }
    public bool IsAnonymous { get; set; }
    public string? AvatarUrl { get; set; }
    public int? CustomerId { get; set; }
    public Customer Customer { get; set; }
    public int? AssignedStaffId { get; set; }
    public DateTimeOffset? AssignedAt { get; set; }
    public DateTimeOffset? ReleasedAt { get; set; }
    public ChatAssignmentMode? AssignmentMode { get; set; }
    public ChatConversationStatus Status { get; set; }
    public string? LastMessage { get; set; }
    public DateTimeOffset? LastMessageAt { get; set; }
    public DateTimeOffset? LastInboundAt { get; set; }
    public DateTimeOffset? WaitingSinceAt { get; set; }
    public DateTimeOffset? FirstResponseAt { get; set; }
    public DateTimeOffset? LastStaffReplyAt { get; set; }
    public DateTimeOffset? SlaRemindedAt { get; set; }
    public int SlaBreachCount { get; set; }
    public DateTimeOffset? QueueAlertedAt { get; set; }
    public DateTimeOffset? HistorySyncedAt { get; set; }
    public int UnreadCount { get; set; }
}

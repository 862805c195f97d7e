/*
 * Adds the social chat tables to the partial LadaDbContext: channels and their staff,
 * conversations, assignments, messages, agent presence and quality scoring, plus quick replies.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Mappings.DbContexts;

public partial class LadaDbContext
{
    public DbSet<ChatAgentPresence> ChatAgentPresences { get; set; }
    public DbSet<ChatAgentPresenceLog> ChatAgentPresenceLogs { get; set; }
    public DbSet<ChatAssignmentDecision> ChatAssignmentDecisions { get; set; }
    public DbSet<ChatChannel> ChatChannels { get; set; }
    public DbSet<ChatChannelStaff> ChatChannelStaffs { get; set; }
    public DbSet<ChatConversation> ChatConversations { get; set; }
    public DbSet<ChatConversationAssignment> ChatConversationAssignments { get; set; }
    public DbSet<ChatMessage> ChatMessages { get; set; }
    /// <summary>
    /// ChatQualityCriterions keeps this spelling, as the property and by convention the table.
    /// </summary>
    public DbSet<ChatQualityCriterion> ChatQualityCriterions { get; set; }
    public DbSet<ChatQualityScore> ChatQualityScores { get; set; }
    /// <summary>
    /// Spelled ChatQualitySummarys; callers and, by convention, the table use this name.
    /// </summary>
    public DbSet<ChatQualitySummary> ChatQualitySummarys { get; set; }
    public DbSet<ChatQuickReply> ChatQuickReplies { get; set; }
}

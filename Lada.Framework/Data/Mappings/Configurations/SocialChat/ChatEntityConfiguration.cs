/*
 * Maps the social chat tables: conversations within a channel, their messages and assignments,
 * channel staff, and the quality criteria, daily scores and summaries. Each link points one way,
 * to a channel or a conversation, with no collection back. Weights and scores keep four decimals.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.SocialChat;

public class ChatConversationConfiguration : IEntityTypeConfiguration<ChatConversation>
{
    public void Configure(EntityTypeBuilder<ChatConversation> builder)
    {
        // WithMany() gives ChatChannel no list of conversations.
        builder.HasOne(x => x.ChatChannel).WithMany().HasForeignKey(x => x.ChatChannelId);
        // The customer a conversation is matched to may go; the conversation stays.
        builder.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.SetNull);
        // Finds an external user's conversation within a channel, and the index is not unique, so
        // one user may have several conversations there.
        builder.HasIndex(x => new { x.ChatChannelId, x.ExternalUserId });
    }
}

public class ChatMessageConfiguration : IEntityTypeConfiguration<ChatMessage>
{
    public void Configure(EntityTypeBuilder<ChatMessage> builder)
    {
        builder.HasOne(x => x.Conversation).WithMany().HasForeignKey(x => x.ConversationId);
        // The index is not unique, so a repeated ExternalMessageId is stored again rather than
        // rejected.
        builder.HasIndex(x => x.ExternalMessageId);
    }
}

public class ChatConversationAssignmentConfiguration : IEntityTypeConfiguration<ChatConversationAssignment>
{
    public void Configure(EntityTypeBuilder<ChatConversationAssignment> builder)
    {
        // Assignments are found through ConversationId, and one conversation may have several.
        builder.HasOne(x => x.Conversation).WithMany().HasForeignKey(x => x.ConversationId);
    }
}

public class ChatChannelStaffConfiguration : IEntityTypeConfiguration<ChatChannelStaff>
{
    public void Configure(EntityTypeBuilder<ChatChannelStaff> builder)
    {
        builder.HasOne(x => x.ChatChannel).WithMany().HasForeignKey(x => x.ChatChannelId);
        // (9, 4) leaves five whole digits, for example 1.2500.
        builder.Property(x => x.WeightOverride).HasPrecision(9, 4);
    }
}

public class ChatQualityCriterionConfiguration : IEntityTypeConfiguration<ChatQualityCriterion>
{
    public void Configure(EntityTypeBuilder<ChatQualityCriterion> builder)
    {
        // Saving a second criterion with an existing Code fails.
        builder.HasIndex(x => x.Code).IsUnique();
        builder.Property(x => x.GoodThreshold).HasPrecision(18, 4);
        builder.Property(x => x.BadThreshold).HasPrecision(18, 4);
        builder.Property(x => x.Weight).HasPrecision(9, 4);
        builder.Property(x => x.WeightPercent).HasPrecision(9, 4);
    }
}

public class ChatQualityScoreConfiguration : IEntityTypeConfiguration<ChatQualityScore>
{
    public void Configure(EntityTypeBuilder<ChatQualityScore> builder)
    {
        // There is one score per staff member, date and criterion code, so recomputing a day's
        // score must update the existing row.
        builder.HasIndex(x => new { x.StaffId, x.ScoreDate, x.CriterionCode }).IsUnique();
        builder.Property(x => x.RawValue).HasPrecision(18, 4);
        builder.Property(x => x.NormalizedScore).HasPrecision(9, 4);
    }
}

public class ChatQualitySummaryConfiguration : IEntityTypeConfiguration<ChatQualitySummary>
{
    public void Configure(EntityTypeBuilder<ChatQualitySummary> builder)
    {
        // Score and DistributionWeight keep four decimals.
        builder.Property(x => x.Score).HasPrecision(9, 4);
        builder.Property(x => x.DistributionWeight).HasPrecision(9, 4);
    }
}

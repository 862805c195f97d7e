/*
 * Maps ContentTopic's link to its article and makes TopicCode a key that only one topic may hold.
 */
using Lada.Framework.Data.Domains.ContentStore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Content;

public class ContentTopicConfiguration : IEntityTypeConfiguration<ContentTopic>
{
    public void Configure(EntityTypeBuilder<ContentTopic> builder)
    {
        // WithMany() gives Article no collection of topics, and Restrict makes deleting an article
        // fail while any topic still points at it.
        builder.HasOne(x => x.Article).WithMany().HasForeignKey(x => x.ArticleId).OnDelete(DeleteBehavior.Restrict);
        // Saving a second topic with a TopicCode that is already in use fails.
        builder.HasIndex(x => x.TopicCode).IsUnique();
    }
}

using Lada.Framework.Data.Domains.ContentStore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Content;

// An article points at its topic and the topic back at its article (two separate keys), and an
// article names two people from ContentAuthor; each pair is spelled out so EF Core does not guess.
public class ContentArticleConfiguration : IEntityTypeConfiguration<ContentArticle>
{
    public void Configure(EntityTypeBuilder<ContentArticle> builder)
    {
        builder.HasOne(x => x.Topic).WithMany().HasForeignKey(x => x.TopicId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.Author).WithMany().HasForeignKey(x => x.AuthorId).OnDelete(DeleteBehavior.Restrict);
        builder.HasOne(x => x.Checker).WithMany().HasForeignKey(x => x.CheckerId).OnDelete(DeleteBehavior.Restrict);
        builder.HasMany(x => x.Images).WithOne(x => x.Article).HasForeignKey(x => x.ArticleId);
        builder.HasMany(x => x.Versions).WithOne(x => x.Article).HasForeignKey(x => x.ArticleId);
    }
}

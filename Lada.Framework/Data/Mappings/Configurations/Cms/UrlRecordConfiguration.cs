using Lada.Framework.Data.Domains.Cms;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Cms;

// A page points at its UrlRecord and the UrlRecord at its page: the record's key columns are the
// foreign keys, the pages' UrlRecordId columns plain values.
public class UrlRecordConfiguration : IEntityTypeConfiguration<UrlRecord>
{
    public void Configure(EntityTypeBuilder<UrlRecord> builder)
    {
        builder.HasOne(u => u.Post).WithOne(p => p.UrlRecord).HasForeignKey<UrlRecord>(u => u.PostId);
        builder.HasOne(u => u.Product).WithOne(p => p.UrlRecord).HasForeignKey<UrlRecord>(u => u.ProductId);
        builder.HasOne(u => u.Topic).WithOne(t => t.UrlRecord).HasForeignKey<UrlRecord>(u => u.TopicId);
        builder.HasOne(u => u.Tag).WithOne(t => t.UrlRecord).HasForeignKey<UrlRecord>(u => u.TagId);
        builder.HasOne(u => u.Category).WithOne(c => c.UrlRecord).HasForeignKey<UrlRecord>(u => u.CategoryId);
        builder.HasOne(u => u.JobPost).WithOne(j => j.UrlRecord).HasForeignKey<UrlRecord>(u => u.JobPostId);
        builder.HasIndex(u => u.Slug);
    }
}

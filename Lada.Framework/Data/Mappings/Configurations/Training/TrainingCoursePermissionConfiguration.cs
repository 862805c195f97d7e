/*
 * Maps TrainingCoursePermission to its singular table and links each row to one course and one
 * permission.
 */
using Lada.Framework.Data.Domains.Training;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Lada.Framework.Data.Mappings.Configurations.Training;

// The migrations name the training tables in the singular (TrainingSection ...).
public class TrainingCoursePermissionConfiguration : IEntityTypeConfiguration<TrainingCoursePermission>
{
    public void Configure(EntityTypeBuilder<TrainingCoursePermission> builder)
    {
        builder.ToTable(nameof(TrainingCoursePermission));
        // WithMany() gives Permission no list of these rows, so they are reached from the course
        // side or by PermissionId.
        builder.HasOne(x => x.Permission).WithMany().HasForeignKey(x => x.PermissionId);
    }
}

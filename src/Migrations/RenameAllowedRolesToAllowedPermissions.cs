/*
 * Renames one column of the AiKnowledgeDocument table in place. Up applies the rename and Down
 * restores the old name, so the two must stay exact mirrors for a rollback to work.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260714032258_RenameAllowedRolesToAllowedPermissions")]
    public partial class RenameAllowedRolesToAllowedPermissions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The arguments are the current column name, the table, then the new name. A rename
            // keeps the stored CSV values rather than dropping and re-adding the column.
            migrationBuilder.RenameColumn("AllowedRolesCsv", "AiKnowledgeDocument", "AllowedPermissionsCsv");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Swaps the two names used in Up, undoing exactly that rename.
            migrationBuilder.RenameColumn("AllowedPermissionsCsv", "AiKnowledgeDocument", "AllowedRolesCsv");
        }
    }
}

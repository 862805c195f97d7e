/*
 * Reverting this migration removes the AiKnowledgeDocument table from the database schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddAiKnowledgeDocument : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards all rows stored in it.
            migrationBuilder.DropTable(
                name: "AiKnowledgeDocument");
        }
    }
}

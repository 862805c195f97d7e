/*
 * Rolls back this Entity Framework Core migration by dropping four AI tables: messages, task
 * routes, conversations and model configurations.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    public partial class AddAiPlatformCoreEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table is dropped by its own call, in the order written, starting with
            // AiMessage.
            migrationBuilder.DropTable(
                name: "AiMessage");

            migrationBuilder.DropTable(
                name: "AiTaskRoute");

            migrationBuilder.DropTable(
                name: "AiConversation");

            migrationBuilder.DropTable(
                name: "AiModelConfig");
        }
    }
}
